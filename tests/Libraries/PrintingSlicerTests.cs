/*
 * Runs CommandLineSlicer against the Python slicer script in the stubs folder for each slicer
 * name, checks how failures, missing profiles, stale output and cancellation are reported, and
 * checks how SlicerImportPreparationService rewrites 3MF and STL models for a desktop slicer.
 * Slice results are judged by running GCodeAnalyzer on the written file, so profile settings must
 * reach the output G-code. The two private helpers read the 3D/3dmodel.model part of a prepared
 * 3MF and return elements by local name, or the X and Y translation of each build item.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using ModelLibrary.Printing.Jobs;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Printing.Slicers;

namespace ModelLibrary.Tests.Printing;

public sealed class PrintingSlicerTests
{
    /// <summary>
    /// Values appear as strings and as one-element arrays; the slice test expects 0.15, 215 and 65
    /// from them in the output.
    /// </summary>
    private const string OrcaSettings = "{\"initial_layer_print_height\": \"0.3\", \"layer_height\": \"0.15\", \"nozzle_temperature\": [\"215\"], \"hot_plate_temp\": [\"65\"]}";

    [Theory]
    [InlineData("OrcaSlicer")]
    [InlineData("Bambu Studio")]
    [InlineData("Creality Print")]
    [InlineData("Snapmaker Orca")]
    [InlineData("Anycubic Slicer Next")]
    [InlineData("Elegoo Slicer")]
    [InlineData("Flash Studio")]
    [InlineData("QIDI Slicer")]
    [InlineData("PrusaSlicer")]
    [InlineData("Ultimaker Cura")]
    [InlineData("Snapmaker Luban")]
    [InlineData("Other")]
    public async Task Each_adapter_slices_with_the_profile_settings_into_the_requested_file(string slicer)
    {
        using var temp = new TempDir();
        // PrusaSlicer gets an INI file with the same four values; every other name gets the JSON
        // settings.
        var settings = slicer == "PrusaSlicer"
            ? temp.File("printer.ini", "first_layer_height = 0.3\nlayer_height = 0.15\ntemperature = 215\nbed_temperature = 65\n")
            : temp.File("machine.json", OrcaSettings);
        var profile = new PrinterProfile
        {
            SlicerName = slicer,
            SlicerExecutablePath = PrintingStubs.Slicer,
            MachineProfilePath = settings,
            SlicerConfigPath = slicer == "Other" ? settings : string.Empty,
            SlicerArgumentsTemplate = "--load {config} -o \"{output}\" \"{model}\""
        };
        var output = temp.File("out/result.gcode");

        var path = await new CommandLineSlicer().SliceAsync(profile, temp.File("cube.stl", TestFiles.BinaryStl()), output);

        // The returned path must be the requested output, not a file the slicer chose.
        Assert.Equal(output, path);
        var metadata = await GCodeAnalyzer.AnalyzeAsync(output);
        // Width and depth of 10 are expected from the cube in TestFiles.BinaryStl.
        Assert.Equal((0.15, 215d, 65d, 10d, 10d), (metadata.LayerHeightMm, metadata.NozzleTemperatureC, metadata.BedTemperatureC, metadata.WidthMm, metadata.DepthMm));
    }

    [Fact]
    public async Task A_failing_slicer_run_gives_its_exit_code_and_error_output_and_a_diagnostic_report()
    {
        using var temp = new TempDir();
        var broken = temp.File("broken.stl", "not a mesh");
        var profile = new PrinterProfile { SlicerName = "OrcaSlicer", SlicerExecutablePath = PrintingStubs.Slicer, MachineProfilePath = temp.File("machine.json", OrcaSettings) };

        // A model the script cannot read makes it exit with 1; for OrcaSlicer the
        // SlicerProcessException reaches the caller unwrapped, with exit code, error output and
        // the arguments holding the model path.
        var direct = await Assert.ThrowsAsync<SlicerProcessException>(() => new CommandLineSlicer().SliceAsync(profile, broken, temp.File("out/a.gcode")));
        Assert.Equal(1, direct.ExitCode);
        Assert.Contains("cannot read model", direct.StandardError);
        Assert.Contains(broken, direct.Arguments);

        profile.SlicerName = "Snapmaker Orca";
        // With this name the same failure arrives wrapped in InvalidOperationException, whose
        // message ends with the path of a JSON diagnostic report.
        var wrapped = await Assert.ThrowsAsync<InvalidOperationException>(() => new CommandLineSlicer().SliceAsync(profile, broken, temp.File("out/b.gcode")));
        Assert.IsType<SlicerProcessException>(wrapped.InnerException);
        // 19 is the length of 'Diagnostic report: ', so the slice runs from the path to the end of
        // the message.
        var report = wrapped.Message[(wrapped.Message.IndexOf("Diagnostic report: ", StringComparison.Ordinal) + 19)..];
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(report));
            Assert.Equal(1, json.RootElement.GetProperty("ExitCode").GetInt32());
            Assert.Contains("cannot read model", json.RootElement.GetProperty("StandardError").GetString());
        }
        finally
        {
            // The report is deleted whether or not the checks pass.
            File.Delete(report);
        }
    }

    [Fact]
    public async Task Slicer_runs_need_profiles_and_fresh_output_and_stop_when_cancelled()
    {
        using var temp = new TempDir();
        var model = temp.File("cube.stl", TestFiles.BinaryStl());

        // Orca-family adapters refuse an STL without machine and process profiles.
        var bare = new PrinterProfile { SlicerName = "OrcaSlicer", SlicerExecutablePath = PrintingStubs.Slicer };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CommandLineSlicer().SliceAsync(bare, model, temp.File("out/x.gcode")));

        // A G-code older than the run is not taken as its output.
        var old = temp.File("out/old.gcode", "; old");
        // Five minutes back puts the file well before the run starts.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-5));
        // The template writes one folder above {outputDir}, so nothing new lands in out/ and only
        // the old file is there.
        var elsewhere = new PrinterProfile { SlicerName = "Other", SlicerExecutablePath = PrintingStubs.Slicer, SlicerArgumentsTemplate = "-o \"{outputDir}/../elsewhere.gcode\" \"{model}\"" };
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new CommandLineSlicer().SliceAsync(elsewhere, model, temp.File("out/x.gcode")));
        Assert.Contains("without writing a G-code file", missing.Message);

        // Cancelling stops the slicer process.
        var slow = new PrinterProfile { SlicerName = "Other", SlicerExecutablePath = "/bin/sleep", SlicerArgumentsTemplate = "30" };
        // sleep would run 30 seconds; the token fires after 300 ms, and the 10-second bound below
        // shows the wait ended early.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CommandLineSlicer().SliceAsync(slow, model, temp.File("out/y.gcode"), cancel.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Models_are_prepared_for_a_desktop_slicer_with_their_colours_and_placements()
    {
        using var temp = new TempDir();
        var colored = temp.File("colored.3mf");
        // Objects 2 and 3 use base materials 1 at index 0 (red) and 1 (green); the second item's
        // transform ends in a translation of 30 along X.
        TestFiles.ThreeMf(colored, "<resources><basematerials id=\"1\"><base name=\"Red\" displaycolor=\"#FF0000\"/><base name=\"Green\" displaycolor=\"#00FF00\"/></basematerials>"
            + $"<object id=\"2\" type=\"model\" pid=\"1\" pindex=\"0\">{TestFiles.MeshXml()}</object><object id=\"3\" type=\"model\" pid=\"1\" pindex=\"1\">{TestFiles.MeshXml()}</object></resources>"
            + "<build><item objectid=\"2\"/><item objectid=\"3\" transform=\"1 0 0 0 1 0 0 0 1 30 0 0\"/></build>");
        var cube = temp.File("cube.stl", TestFiles.BinaryStl());
        var service = new SlicerImportPreparationService(temp.File("imports"));

        // near moves the colored model by 10 in X and also passes the cube; far moves it by 40 and
        // 5.
        var near = await service.PrepareAsync([colored, cube], SlicerHandoffMode.SeparateModelsOnPlate,
            new Dictionary<string, SlicerModelPlacement> { [colored] = new(OffsetX: 10) });
        var far = await service.PrepareAsync([colored], SlicerHandoffMode.SeparateModelsOnPlate,
            new Dictionary<string, SlicerModelPlacement> { [colored] = new(OffsetX: 40, OffsetY: 5) });

        // Two colour intents, red and green, from the two base materials.
        Assert.Equal(2, near.DistinctColorIntentCount);
        // The STL is passed through unchanged at its own position in the list.
        Assert.Equal(cube, near.ModelPaths[1]);
        Assert.EndsWith("_positioned.3mf", near.ModelPaths[0]);
        // The slicer-facing copy declares the base-material colours as a colour group too.
        Assert.Equal(["#FF0000", "#00FF00"], Elements(near.ModelPaths[0], "color").Select(color => (string?)color.Attribute("color")));
        // Each item moved by the difference of the two placements.
        var shift = Translations(far.ModelPaths[0]).Zip(Translations(near.ModelPaths[0]), (a, b) => (a.X - b.X, a.Y - b.Y));
        // Worked: 40 minus 10 is 30 in X and 5 minus 0 is 5 in Y, for both items, including the
        // one with its own transform.
        Assert.All(shift, delta => Assert.Equal((30f, 5f), delta));

        var combined = await service.PrepareCombinedAsync([colored, cube]);
        Assert.EndsWith("combined-plate.3mf", Assert.Single(combined.ModelPaths));
        // Three colour intents and three meshes: two objects from the 3MF plus the cube.
        Assert.Equal(3, combined.DistinctColorIntentCount);
        Assert.Equal(3, Elements(combined.ModelPaths[0], "mesh").Count());

        // Each part takes the colour of its own colour group, and an empty item yields no part,
        // so removing the second part removes the item it came from.
        var groups = temp.File("groups.3mf");
        // Colour groups 1 to 3 hold one colour each and objects 4 to 6 point at them with pindex
        // 0; object 9 has an empty mesh and is the first build item.
        TestFiles.ThreeMf(groups, "<resources>" + string.Concat(new[] { "#FF0000", "#00FF00", "#0000FF" }.Select((color, index) =>
            $"<m:colorgroup id=\"{index + 1}\"><m:color color=\"{color}\"/></m:colorgroup><object id=\"{index + 4}\" type=\"model\" pid=\"{index + 1}\" pindex=\"0\">{TestFiles.MeshXml()}</object>"))
            + "<object id=\"9\" type=\"model\"><mesh><vertices/><triangles/></mesh></object></resources><build><item objectid=\"9\"/><item objectid=\"4\"/><item objectid=\"5\"/><item objectid=\"6\"/></build>");
        var plate = await service.PrepareCombinedAsync([groups]);
        Assert.Equal(["#FF0000", "#00FF00", "#0000FF"], Elements(plate.ModelPaths[0], "color").Select(color => (string?)color.Attribute("color")));
        var removed = await service.PrepareAsync([groups], SlicerHandoffMode.SeparateModelsOnPlate,
            new Dictionary<string, SlicerModelPlacement> { [groups] = new(Parts: [new(0, 0), new(0, 0, Removed: true), new(0, 0)]) });
        // Item 9 stays because it has no part to remove, and item 5 is gone.
        Assert.Equal(["9", "4", "6"], Elements(removed.ModelPaths[0], "item").Select(item => (string?)item.Attribute("objectid")));
    }

    private static IEnumerable<XElement> Elements(string threeMf, string localName)
    {
        // XDocument.Load reads the whole part before the stream and archive are disposed; the !
        // makes a missing part fail with NullReferenceException.
        using var archive = ZipFile.OpenRead(threeMf);
        using var stream = archive.GetEntry("3D/3dmodel.model")!.Open();
        return XDocument.Load(stream).Descendants().Where(element => element.Name.LocalName == localName).ToArray();
    }

    private static IEnumerable<(float X, float Y)> Translations(string threeMf)
        => Elements(threeMf, "item").Select(item => ((string)item.Attribute("transform")!).Split(' ').Select(float.Parse).ToArray()).Select(matrix => (matrix[9], matrix[10]));
}
