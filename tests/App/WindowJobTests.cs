/*
 * Covers several app services without opening a window: the file-type picker, the folder filter
 * tree and its saved state, duplicate model detection on generated STL and OBJ files, and the
 * stores for the build plate and the window layout. A module initializer points the settings
 * folder at a fresh temporary directory before any test runs, so the stores write only inside it.
 * The duplicate tests build the same small library each time: a cube, a byte copy of it, the same
 * cube moved and reordered as an OBJ, a larger cube, a bar, two PDFs and a path with no file
 * behind it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;

namespace ModelLibrary.App.Tests.Windows;

/// <summary>
/// The settings stores write under the local application data folder, which on Linux is
/// XDG_DATA_HOME; it points at a temporary folder before any store reads it.
/// </summary>
internal static class SettingsFolder
{
    /// <summary>
    /// ModuleInitializer runs when the test assembly loads, ahead of every test class.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mla-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The folder is removed when the process exits, since no single test owns it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        };
    }

    /// <summary>The folder the stores write to, as the program resolves it.</summary>
    internal static string File(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", name);
}

public sealed class FileTypePickerTests
{
    [Fact]
    public void FileTypePicker_SelectsWholeTypesAndReportsEachChange()
    {
        var picker = new FileTypePickerViewModel(null);
        var changes = 0;
        picker.SelectionChanged += (_, _) => changes++;

        // "STL" and ".jpeg" are accepted in any case and with a leading dot, while "xyz" is not
        // offered and is dropped. One Select raises one SelectionChanged, however many types it
        // changes. The result holds both "jpg" and "jpeg", so picking one spelling selects the
        // whole type.
        picker.Select(["STL", ".jpeg", "xyz"]);
        Assert.Equal(1, changes);
        Assert.True(picker.HasSelection);
        Assert.True(picker.SelectedExtensions.SetEquals(["stl", "jpg", "jpeg"]));

        // UseRecommended counts as one more change.
        picker.UseRecommended();
        Assert.Equal(2, changes);
        Assert.True(picker.SelectedExtensions.SetEquals(FileTypeCatalog.RecommendedExtensions));

        // A click on one check box.
        picker.Groups.SelectMany(group => group.Types).Single(item => item.Label == "STL").IsSelected = false;
        // Toggling a single box raises one event as well.
        Assert.Equal(3, changes);
        Assert.DoesNotContain("stl", picker.SelectedExtensions);
    }

    [Fact]
    public void FileTypePicker_IgnoresTypesItDoesNotOffer()
    {
        // The picker is limited to the types of the 3D Models group.
        var picker = new FileTypePickerViewModel(FileTypeCatalog.Types.Where(type => type.GroupName == "3D Models"));
        Assert.Equal(["3D Models"], picker.Groups.Select(group => group.Name));

        picker.Select(["pdf", "png"]);
        // Extensions the picker does not offer leave nothing selected.
        Assert.False(picker.HasSelection);

        picker.Select(["obj", "pdf"]);
        Assert.True(picker.SelectedExtensions.SetEquals(["obj"]));

        picker.UseRecommended();
        // The recommended set is cut down to the types this picker offers.
        Assert.True(picker.SelectedExtensions.SetEquals(FileTypeCatalog.RecommendedExtensions
            .Where(extension => FileTypeCatalog.FindType(extension)!.GroupName == "3D Models")));
    }
}

public sealed class FolderFilterTests
{
    [Fact]
    public void FolderFilter_TickingAFolderShowsOnlyItAndSurvivesARestart()
    {
        using var folder = new TempFolder();
        var library = folder.Combine("Library");
        string inA = Path.Combine(library, "A", "x.stl"), inB = Path.Combine(library, "B", "y.stl");
        var loose = Path.Combine(folder.Root, "Loose", "z.stl");
        // Two files lie under the library folder and one outside it; the outside one goes to the
        // IndividualFiles row.
        var roots = FolderFilterTree.Build([new LibraryFolder(library, DateTime.UtcNow)], [inA, inB, loose]);

        Assert.Equal([FolderFilterNodeKind.LibraryFolder, FolderFilterNodeKind.IndividualFiles], roots.Select(node => node.Kind));
        var libraryNode = roots[0];
        // The total counts only the files in A and B, not the loose one.
        Assert.Equal(2, libraryNode.TotalCount);
        var a = libraryNode.Children.Single(node => node.Name == "A");
        var b = libraryNode.Children.Single(node => node.Name == "B");

        // As FolderFilterWindow does on a click: apply the changes, save, refresh every row.
        var state = new FolderFilterState();
        var raised = new List<string?>();
        b.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // ChangesFor turns a click on A into (path, selected) pairs, which are applied to the
        // state one by one before it is saved and the rows are refreshed.
        foreach (var (path, selected) in FolderFilterTree.ChangesFor(a, roots, state))
            state.SetFolder(path, selected);
        FolderFilterStore.Save(state);
        FolderFilterTree.RefreshChecks(roots, state);

        Assert.True(a.IsChecked);
        Assert.False(b.IsChecked);
        // With A ticked and B not, the library row is only partly included, so its value is null.
        Assert.Null(libraryNode.IsChecked);
        Assert.False(roots[1].IsChecked);
        Assert.True(state.IncludesModel(inA));
        Assert.False(state.IncludesModel(inB));
        Assert.False(state.IncludesModel(loose));
        // b's IsChecked stays false all along, so its setter returns early and raises nothing.
        Assert.Empty(raised); // b stayed unticked

        // Load reads back from the temporary settings folder that the module initializer set up.
        var restored = FolderFilterStore.Load();
        Assert.Equal(state.GetRules(), restored.GetRules());
        Assert.True(restored.IncludesModel(inA));
        Assert.False(restored.IncludesModel(inB));
    }
}

public sealed class DuplicateDetectionTests : IDisposable
{
    private readonly TempFolder _folder = new();

    private string Folder => _folder.Root;

    public void Dispose() => _folder.Dispose();

    /// <summary>The 12 outward triangles of a box with its minimum corner at <paramref name="origin"/>.</summary>
    private static float[][] Box(float x, float y, float z, float[]? origin = null)
    {
        var o = origin ?? [0, 0, 0];
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so i from 0 to 7 names the eight
        // corners; e.g. 5 is binary 101, giving (o0+x, o1, o2+z).
        float[] P(int i) => [o[0] + (i & 1) * x, o[1] + ((i >> 1) & 1) * y, o[2] + ((i >> 2) & 1) * z];
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        // Each four-corner face splits into the triangles (f0,f1,f2) and (f0,f2,f3), so 6 faces
        // give 12; P expands every corner index into three floats, making each triangle nine
        // numbers.
        return [.. faces.SelectMany(f => new[] { new[] { f[0], f[1], f[2] }, [f[0], f[2], f[3]] })
            .Select(t => t.SelectMany(P).ToArray())];
    }

    private string Stl(string name, float[][] triangles)
    {
        var text = new StringBuilder("solid t\n");
        foreach (var t in triangles)
        {
            text.Append(" facet normal 0 0 0\n  outer loop\n");
            for (var c = 0; c < 3; c++)
                text.Append(string.Create(CultureInfo.InvariantCulture, $"   vertex {t[c * 3]} {t[c * 3 + 1]} {t[c * 3 + 2]}\n"));
            text.Append("  endloop\n endfacet\n");
        }
        return Write(name, text.Append("endsolid t\n").ToString());
    }

    /// <summary>The triangles as an OBJ with a shuffled vertex list.</summary>
    private string Obj(string name, float[][] triangles)
    {
        var points = triangles.SelectMany(t => Enumerable.Range(0, 3).Select(c => (t[c * 3], t[c * 3 + 1], t[c * 3 + 2])))
            .Distinct().Reverse().ToList();
        var text = new StringBuilder();
        foreach (var (x, y, z) in points)
            text.Append(string.Create(CultureInfo.InvariantCulture, $"v {x} {y} {z}\n"));
        foreach (var t in triangles)
            text.Append("f " + string.Join(" ", Enumerable.Range(0, 3).Select(c => points.IndexOf((t[c * 3], t[c * 3 + 1], t[c * 3 + 2])) + 1)) + "\n");
        return Write(name, text.ToString());
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static ModelItem Item(string path) =>
        new() { Name = Path.GetFileName(path), FilePath = path, Format = Path.GetExtension(path).TrimStart('.') };

    private ModelItem[] Library()
    {
        var cube = Stl("cube.stl", Box(20, 20, 20));
        var copy = Path.Combine(Folder, "cube copy.stl");
        // A byte-for-byte copy, for the exact-file match.
        File.Copy(cube, copy);
        // The same cube elsewhere, its triangles in another order and each started at another corner.
        var moved = Box(20, 20, 20, [30, 5, 2]).Reverse().Select((t, i) => t.Skip(i % 3 * 3).Concat(t.Take(i % 3 * 3)).ToArray()).ToArray();
        // Alongside the models: two PDFs with different text, and gone.stl, which is never
        // written.
        string[] paths =
        [
            cube, copy, Obj("moved.obj", moved), Stl("big.stl", Box(40, 40, 40)), Stl("bar.stl", Box(100, 10, 10)),
            Write("a.pdf", "first"), Write("b.pdf", "other"), Path.Combine(Folder, "gone.stl"),
        ];
        return [.. paths.Select(Item)];
    }

    private sealed class Recorder(Action<DuplicateDetectionProgress>? onReport = null) : IProgress<DuplicateDetectionProgress>
    {
        public List<DuplicateDetectionProgress> Reports { get; } = [];

        public void Report(DuplicateDetectionProgress value)
        {
            // Reports are kept in order, and the optional callback lets a test act in the middle
            // of a scan.
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    [Fact]
    public void Duplicates_FindsExactIdenticalAndSimilarGroups()
    {
        var models = Library();
        var progress = new Recorder();

        var result = new DuplicateModelDetectionService().Scan(models, progress, CancellationToken.None);

        string[] Names(DuplicateMatchKind kind) =>
            [.. result.Groups.Single(group => group.Kind == kind).Models.Select(model => model.Name).Order()];
        // Three groups are expected: the byte copy, the moved cube, and the cube scaled up; the
        // bar falls in none of them.
        Assert.Equal(3, result.Groups.Count);
        Assert.Equal(["cube copy.stl", "cube.stl"], Names(DuplicateMatchKind.ExactFile));
        Assert.Equal(["cube.stl", "moved.obj"], Names(DuplicateMatchKind.IdenticalGeometry));
        Assert.Equal(["big.stl", "cube.stl"], Names(DuplicateMatchKind.SimilarGeometry));
        var similar = result.Groups.Single(group => group.Kind == DuplicateMatchKind.SimilarGeometry);
        Assert.InRange(similar.Confidence, 0.9, 1);
        Assert.False(result.InterruptedBySafetyLimit);
        // Eight paths go in and seven exist on disk; the counts expect seven analysed and one
        // skipped.
        Assert.Equal((7, 1), (result.FilesAnalyzed, result.FilesSkipped));
        Assert.Contains(progress.Reports, report => report.Stage == "Reading model geometry" && report.CurrentFile == "big.stl");
    }

    [Fact]
    public void Duplicates_CancelReturnsWithoutThrowing()
    {
        using var cancellation = new CancellationTokenSource();
        var progress = new Recorder(report =>
        {
            // Cancels as soon as the geometry stage starts.
            if (report.Stage == "Reading model geometry")
                cancellation.Cancel();
        });

        var result = new DuplicateModelDetectionService().Scan(Library(), progress, cancellation.Token);

        // Only the exact-file group comes back, so the work done before cancelling is kept and the
        // geometry groups are not.
        Assert.Equal([DuplicateMatchKind.ExactFile], result.Groups.Select(group => group.Kind));
        Assert.False(result.InterruptedBySafetyLimit);
    }

    [Fact]
    public void Duplicates_StopsAtTheSafetyLimit()
    {
        // A comparison limit of 0 trips at once; the flag is set and no similar-geometry group is
        // formed.
        var result = new DuplicateModelDetectionService(comparisonLimit: 0).Scan(Library(), new Recorder(), CancellationToken.None);

        Assert.True(result.InterruptedBySafetyLimit);
        Assert.DoesNotContain(result.Groups, group => group.Kind == DuplicateMatchKind.SimilarGeometry);
    }
}

public sealed class SettingsStoreTests
{
    [Fact]
    public void BuildPlateAndWindowLayout_AreKeptBetweenRuns()
    {
        var plate = new BuildPlatePreference(new BuildPlateSize(256, 256, 250.5), 8);
        BuildPlatePreferenceStore.Save(plate);
        var layout = new MainWindowLayout(10, 20, 1200, 800, true, 0.35, 420, false);
        WindowLayoutStore.Save(layout);

        // The preference and layout compare by value, so Equal checks that every field survived
        // the round trip.
        Assert.Equal(plate, BuildPlatePreferenceStore.Load());
        Assert.Equal(layout, WindowLayoutStore.Load());
        Assert.True(File.Exists(SettingsFolder.File("window-layout.json")));
    }

    [Fact]
    public void BuildPlateStore_RepairsLegacyAndInvalidPreferences()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("build-plate.json");

        // Saved before the preset list was versioned: indexes 5 to 7 move up by one.
        File.WriteAllText(path, "{\"CustomSize\":null,\"SelectedIndex\":6}");
        // Stored index 6 is read back as 7.
        Assert.Equal(7, BuildPlatePreferenceStore.Load(path).SelectedIndex);

        // The custom entry needs a valid custom size.
        BuildPlatePreferenceStore.Save(new BuildPlatePreference(new BuildPlateSize(200, 0, 200), 8), path);
        // A width of 0 makes the custom size invalid, and loading falls back to no custom size and
        // index 5.
        Assert.Equal(new BuildPlatePreference(null, 5), BuildPlatePreferenceStore.Load(path));

        File.WriteAllText(path, "{ damaged");
        // Unreadable JSON gives the same fallback instead of throwing.
        Assert.Equal(new BuildPlatePreference(null, 5), BuildPlatePreferenceStore.Load(path));
    }
}
