/*
 * Checks GCodeAnalyzer, PrintPreflightService and the two JSON stores, PrinterProfileStore and
 * PrintQueueStore. Metadata analysed from one G-code sample feeds the preflight tests, so their
 * expected sizes follow from that sample's moves. The store tests save through one instance, read
 * back with LoadAsync, and expect unreadable or absent files to load as empty lists.
 */
using ModelLibrary.Printing.Jobs;
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Tests.Printing;

public sealed class PrintingJobTests
{
    /// <summary>
    /// The header comments carry time, filament, layer count and heights; the G1 moves span X 10 to
    /// 110 and Y 20 to 80 and end at Z 6.
    /// </summary>
    private const string GCode = """
        ; estimated printing time (normal mode) = 1d 2h 3m 4s
        ; filament used [mm] = 1234.5
        ; filament used [g] = 3.7
        ; total layer number: 40
        ; first_layer_height = 0.3
        ; layer_height = 0.15
        M140 S60
        M104 S215
        M109 S220
        G28 X0 Y0
        G1 X10 Y20 Z0.3 E1
        G1 X110 Y80 E5
        G1 Z6
        """;

    [Fact]
    public async Task A_sliced_job_is_analysed_and_preflighted_against_the_profile()
    {
        using var temp = new TempDir();
        var metadata = await GCodeAnalyzer.AnalyzeAsync(temp.File("job.gcode", GCode));

        Assert.Equal(new TimeSpan(1, 2, 3, 4), metadata.EstimatedPrintTime);
        Assert.Equal((1234.5, 3.7, 40, 0.15), (metadata.FilamentLengthMm, metadata.FilamentWeightGrams, metadata.LayerCount, metadata.LayerHeightMm));
        // 215 is expected although M109 S220 follows, so the later M109 value is not the one
        // reported.
        Assert.Equal((215d, 60d), (metadata.NozzleTemperatureC, metadata.BedTemperatureC));
        // Width 100 is 110 minus 10 and depth 60 is 80 minus 20; G28 X0 Y0 does not widen them,
        // and MaxZ 6 comes from the last move.
        Assert.Equal((100d, 60d, 6d), (metadata.WidthMm, metadata.DepthMm, metadata.MaxZ));

        // A 120 by 120 by 100 volume holds the 100 by 60 by 6 print, so there are no issues.
        var profile = new PrinterProfile { BedWidthMm = 120, BedDepthMm = 120, BuildHeightMm = 100 };
        var ready = PrintPreflightService.Validate(profile, metadata, printerBusy: false);
        Assert.True(ready.CanPrint);
        Assert.Empty(ready.Issues);
    }

    [Fact]
    public async Task Preflight_blocks_a_busy_printer_and_an_oversized_print_and_warns_when_the_size_is_unknown()
    {
        using var temp = new TempDir();
        var metadata = await GCodeAnalyzer.AnalyzeAsync(temp.File("job.gcode", GCode));

        var busy = PrintPreflightService.Validate(new PrinterProfile(), metadata, printerBusy: true);
        Assert.False(busy.CanPrint);

        // Width 80 is under 100 and height 5 under 6, giving two errors; the unset depth adds
        // none.
        var small = PrintPreflightService.Validate(new PrinterProfile { BedWidthMm = 80, BuildHeightMm = 5 }, metadata, printerBusy: false);
        Assert.Equal(2, small.Issues.Count(issue => issue.Severity == PreflightSeverity.Error));

        // A .3mf holding only 'PK' gives no size, and preflight then warns once but still allows
        // printing.
        var project = await GCodeAnalyzer.AnalyzeAsync(temp.File("plate.3mf", "PK"));
        Assert.Null(project.WidthMm);
        var unknown = PrintPreflightService.Validate(new PrinterProfile(), project, printerBusy: false);
        Assert.True(unknown.CanPrint);
        Assert.Equal(PreflightSeverity.Warning, Assert.Single(unknown.Issues).Severity);
    }

    [Fact]
    public async Task Printer_profiles_and_the_print_queue_are_stored_and_loaded()
    {
        using var temp = new TempDir();
        var profiles = new PrinterProfileStore(temp.File("printer-profiles.json"));
        var profile = new PrinterProfile { Name = "Export", ConnectionType = PrinterConnectionType.FileTransfer, HandoffMode = SlicerHandoffMode.Automatic, IsDefault = true };
        await profiles.SaveAsync([profile]);
        var queue = new PrintQueueStore(temp.File("print-queue.json"));
        // No state is set, yet the loaded job must come back Pending.
        await queue.SaveAsync([new PrintQueueJob { PrinterProfileId = profile.Id, ModelPath = "/models/a.stl" }]);

        var loaded = Assert.Single(await profiles.LoadAsync());
        Assert.Equal((profile.Id, "Export", PrinterConnectionType.FileTransfer, SlicerHandoffMode.Automatic, true), (loaded.Id, loaded.Name, loaded.ConnectionType, loaded.HandoffMode, loaded.IsDefault));
        // Stored as numbers, so the renamed members keep the values older files hold.
        Assert.Contains("\"ConnectionType\": 6", File.ReadAllText(temp.File("printer-profiles.json")));
        var job = Assert.Single(await queue.LoadAsync());
        Assert.Equal((profile.Id, "/models/a.stl", PrintQueueState.Pending), (job.PrinterProfileId, job.ModelPath, job.State));
    }

    [Fact]
    public async Task Unreadable_stores_load_as_empty()
    {
        using var temp = new TempDir();
        // Broken JSON and a missing file must both load as an empty list rather than throw.
        Assert.Empty(await new PrinterProfileStore(temp.File("printer-profiles.json", "{ not json")).LoadAsync());
        Assert.Empty(await new PrintQueueStore(temp.File("print-queue.json", "[{")).LoadAsync());
        Assert.Empty(await new PrintQueueStore(temp.File("absent.json")).LoadAsync());
    }
}
