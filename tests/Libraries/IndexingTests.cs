/*
 * Runs the indexing library on real temporary files: LibraryFolderService against both the SQLite
 * and the in-memory repository, ModelFileScanner's content probes, the path helpers, folder
 * suggestions, and ModelFolderWatcher on a live folder. A folder has to be added before a scan
 * finds anything in it. ScanAsync reports what changed and ApplyAsync writes it to the repository,
 * while RescanAsync and ScanPathsAsync are judged by the changes they return.
 */
using System.Text;
using ModelLibrary.Data.Repositories;
using ModelLibrary.Indexing.FileScanner;
using ModelLibrary.Indexing.FileWatcher;
using ModelLibrary.Indexing.Library;

namespace ModelLibrary.Tests;

public sealed class IndexingTests : IDisposable
{
    /// <summary>
    /// The smallest valid OBJ: three vertices and one face.
    /// </summary>
    private const string Obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n";
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Compares by file name only, sorted, so neither result order nor folder prefix matters.
    /// </summary>
    private static string[] Names(IEnumerable<string> paths) => paths.Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task LibraryFolderService_KeepsTheRepositoryInStepWithTheFolder()
    {
        var lib = Path.Combine(_dir.Path, "lib");
        var stl = _dir.File("lib/a.stl", TestFiles.AsciiStl);
        _dir.File("lib/sub/b.dst", TestFiles.Dst());
        _dir.File("lib/c.png", "png");
        _dir.File("lib/d.mp4", "mp4");
        _dir.File("lib/notes.txt", "text");
        _dir.File("lib/bad.stl", "not a model");
        var repository = new SqliteModelRepository(Path.Combine(_dir.Path, "db", "models.db"));
        var service = new LibraryFolderService(repository);

        // The path ends in a slash, and the stored path comes back without it.
        var added = await service.AddFolderAsync(lib + "/");
        // ScanAsync finds the files and ApplyAsync stores them; the nulls leave the optional
        // arguments unused.
        var applied = await service.ApplyAsync(await service.ScanAsync(null, null, null, CancellationToken.None));

        Assert.Equal(lib, added.Folder!.Path);
        // notes.txt is skipped as an unknown type and bad.stl fails the content check, while the
        // image and video are kept next to the models.
        Assert.Equal(["a.stl", "b.dst", "c.png", "d.mp4"], Names((await repository.GetAllAsync()).Select(m => m.FilePath)));
        var dst = (await repository.GetAllAsync()).Single(m => m.Format == "DST");
        // The DST's size is 10 by 10 mm with no height.
        Assert.Equal((10.0, 10.0, 0.0), (dst.WidthMm, dst.DepthMm, dst.HeightMm));
        Assert.Equal(4, Assert.Single(applied.ScannedFolders).ItemCount);

        File.Delete(stl);
        _dir.File("lib/e.obj", Obj);
        var rescanned = await service.RescanAsync();

        Assert.Equal(["e.obj"], Names(rescanned.AddedOrChanged.Select(m => m.FilePath)));
        // The deleted file is reported by its full path.
        Assert.Equal([stl], rescanned.RemovedPaths);
        // The count stays at 4: one file went and one came.
        Assert.Equal(4, (await service.GetFoldersAsync()).Single().ItemCount);

        var removed = await service.RemoveFolderAsync(lib);

        // RemoveFolderAsync returns the paths it dropped and leaves the repository empty.
        Assert.Equal(["b.dst", "c.png", "d.mp4", "e.obj"], Names(removed));
        Assert.Empty(await repository.GetAllAsync());
        Assert.Empty(await service.GetFoldersAsync());
    }

    [Fact]
    public async Task AddFolder_RejectsMissingOrCoveredFoldersAndAbsorbsNestedOnes()
    {
        var lib = Path.Combine(_dir.Path, "lib");
        Directory.CreateDirectory(Path.Combine(lib, "sub"));
        var repository = new InMemoryModelRepository();
        var service = new LibraryFolderService(repository);

        Assert.NotNull((await service.AddFolderAsync(Path.Combine(_dir.Path, "missing"))).Error);
        // The subfolder goes in first; adding its parent then replaces it.
        await service.AddFolderAsync(Path.Combine(lib, "sub"));
        var parent = await service.AddFolderAsync(lib);

        Assert.Equal([Path.Combine(lib, "sub")], parent.ReplacedFolders);
        Assert.Equal([lib], (await repository.GetLibraryFoldersAsync()).Select(f => f.Path));
        Assert.Contains("already in the library.", (await service.AddFolderAsync(lib)).Error);
        // The child path is refused with a message naming its parent.
        Assert.Contains($"as part of {lib}", (await service.AddFolderAsync(Path.Combine(lib, "sub"))).Error);
    }

    [Fact]
    public async Task Scan_SkipsIgnoredFilesAndDisabledTypes()
    {
        var lib = Path.Combine(_dir.Path, "lib");
        _dir.File("lib/a.stl", TestFiles.AsciiStl);
        var ignored = _dir.File("lib/b.stl", TestFiles.AsciiStl);
        _dir.File("lib/c.obj", Obj);
        var repository = new InMemoryModelRepository();
        // The path is marked as ignored before any scan.
        await repository.IgnorePathAsync(ignored);
        // Only stl is enabled, so c.obj is not picked up.
        var service = new LibraryFolderService(repository, new ModelFileScanner { EnabledExtensions = new HashSet<string> { "stl" } });
        await service.AddFolderAsync(lib);

        var scanned = await service.ScanAsync(null, null, null, CancellationToken.None);

        Assert.Equal(["a.stl"], Names(scanned.AddedOrChanged.Select(m => m.FilePath)));
    }

    [Fact]
    public async Task ScanPaths_ChecksOnlyPathsInsideListedFolders()
    {
        var lib = Path.Combine(_dir.Path, "lib");
        var gone = _dir.File("lib/gone.stl", TestFiles.AsciiStl);
        var repository = new InMemoryModelRepository();
        var service = new LibraryFolderService(repository);
        await service.AddFolderAsync(lib);
        await service.RescanAsync();
        File.Delete(gone);
        var fresh = _dir.File("lib/new.stl", TestFiles.AsciiStl);
        var outside = _dir.File("other/x.stl", TestFiles.AsciiStl);

        // The outside path belongs to no listed folder and is ignored, while gone.stl was indexed
        // and no longer exists, so it is reported as removed.
        var result = await service.ScanPathsAsync([gone, fresh, outside], null);

        Assert.Equal([fresh], result.AddedOrChanged.Select(m => m.FilePath));
        Assert.Equal([gone], result.RemovedPaths);
    }

    [Theory]
    [InlineData("a.obj", Obj, true)]
    [InlineData("b.obj", "v 0 0 0\n", false)]
    [InlineData("a.ply", "ply\nformat ascii 1.0\n", true)]
    [InlineData("b.ply", "ply\nelement vertex 1\n", false)]
    [InlineData("a.gltf", "{\"asset\":{\"version\":\"2.0\"}}", true)]
    [InlineData("b.gltf", "{\"scene\":0}", false)]
    [InlineData("a.glb", "glTF\u0002\0\0\0\0\0\0\0", true)]
    [InlineData("b.glb", "glTF\u0001\0\0\0\0\0\0\0", false)]
    [InlineData("b.stl", "solid x\nendsolid x\n", false)]
    [InlineData("b.dst", "LA:x", false)]
    [InlineData("b.3mf", "not a zip", false)]
    public void IsValidModel_ProbesTheFileContent(string name, string content, bool valid)
    {
        Assert.Equal(valid, new ModelFileScanner().IsValidModel(_dir.File(name, Encoding.Latin1.GetBytes(content))));
    }

    [Fact]
    public void LibraryFolderPaths_NormalizeAndCoverWholeSegmentsOnly()
    {
        // Spaces are trimmed, ".." is resolved, and doubled and trailing slashes are dropped.
        Assert.Equal("/data/models", LibraryFolderPaths.Normalize(" /data/x/../models// "));
        // Case is ignored, and whole segments must match, so Lib does not cover Library.
        Assert.True(LibraryFolderPaths.Covers("/data/Lib", "/data/lib/a.stl"));
        Assert.True(LibraryFolderPaths.Covers("/", "/data"));
        Assert.False(LibraryFolderPaths.Covers("/data/Lib", "/data/Library/a.stl"));
        // The outermost covering folder wins: "/b", not "/b/c".
        Assert.Equal("/b", LibraryFolderPaths.FindCoveringFolder(["/a", "/b", "/b/c"], "/b/c/d.stl"));
        Assert.True(LibraryFolderPaths.IsBroadFolder("/"));
        // One segment below the root counts as broad, two do not.
        Assert.True(LibraryFolderPaths.IsBroadFolder("/models"));
        Assert.False(LibraryFolderPaths.IsBroadFolder("/models/cars"));
    }

    [Fact]
    public void LibraryFolderSuggestions_SplitBelowFoldersThatAreTooBroad()
    {
        string[] files = ["/home/ann/prints/a/1.stl", "/home/ann/prints/a/2.stl", "/home/ann/prints/b/deep/3.stl", "/home/ann/prints/A/2.STL"];

        var together = LibraryFolderSuggestions.Suggest(files);
        var split = LibraryFolderSuggestions.Suggest(files, ["/home/ann/prints/"]);

        // Three files, not four, so A/2.STL and a/2.stl count as one.
        Assert.Equal([new LibraryFolderSuggestion("/home/ann/prints", 3)], together);
        // With prints marked as broad, the suggestions drop down to the folders that hold the
        // files, as deep as b/deep.
        Assert.Equal([new("/home/ann/prints/a", 2), new("/home/ann/prints/b/deep", 1)], split);
    }

    [Fact]
    public async Task ModelFolderWatcher_ReportsAModelFileAddedToAWatchedFolder()
    {
        var lib = Directory.CreateDirectory(Path.Combine(_dir.Path, "lib")).FullName;
        using var watcher = new ModelFolderWatcher(TimeSpan.FromMilliseconds(100));
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        // raises the watcher's event.
        var reported = new TaskCompletionSource<LibraryFolderChanges>(TaskCreationOptions.RunContinuationsAsynchronously);
        watcher.FilesChanged += (_, changes) => reported.TrySetResult(changes);

        // The missing folder is left out of the list that comes back.
        var watched = watcher.SetFolders([lib, Path.Combine(_dir.Path, "missing")]);
        _dir.File("lib/notes.txt", "text");
        var model = _dir.File("lib/new.stl", TestFiles.AsciiStl);
        // The 20-second cap makes a missed event fail the test rather than hang it.
        var changes = await reported.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal([lib], watched);
        Assert.Equal(lib, changes.Folder);
        // notes.txt is not reported; only the model file is.
        Assert.Equal([model], changes.Paths);
    }
}
