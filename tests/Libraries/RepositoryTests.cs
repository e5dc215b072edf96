using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;
using ModelLibrary.Data.Repositories;

namespace ModelLibrary.Tests;

/// <summary>
/// Every test runs once per repository kind, so all three must behave the same.
/// </summary>
public sealed class RepositoryTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// File-backed kinds live under a "data" subfolder of the temp folder; any other kind gets a
    /// fresh, empty in-memory repository each call.
    /// </summary>
    private IModelRepository Open(string kind) => kind switch
    {
        "sqlite" => new SqliteModelRepository(Path.Combine(_dir.Path, "data", "models.db")),
        "json" => new JsonModelRepository(Path.Combine(_dir.Path, "data", "models.json")),
        _ => new InMemoryModelRepository(),
    };

    /// <summary>
    /// The size, width and fixed modified date are read back by the tests. Name is the file name
    /// without extension.
    /// </summary>
    private static ModelItem Model(string path, long size = 10) => new()
    {
        Name = Path.GetFileNameWithoutExtension(path),
        FilePath = path,
        Format = "STL",
        FileSizeBytes = size,
        ModifiedUtc = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
        WidthMm = 20,
    };

    /// <summary>
    /// Only the path and the day of January 2024 vary; the day is how the tests tell saves apart.
    /// </summary>
    private static ModelPrintSetup Setup(string path, int day) =>
        new(path, "Name", "Brand", "PLA", "Matte", "Red", "Slicer", "None", new DateTime(2024, 1, day, 0, 0, 0, DateTimeKind.Utc));

    [Theory]
    [InlineData("sqlite")]
    [InlineData("json")]
    [InlineData("memory")]
    public async Task Repository_StoresTheLibrary(string kind)
    {
        var repository = Open(kind);
        var sent = new DateTime(2024, 6, 2, 0, 0, 0, DateTimeKind.Utc);

        await repository.SaveAllAsync([Model("/lib/a.stl"), Model("/lib/b.stl")]);
        await repository.IgnorePathAsync("/lib/skip.stl");
        // The name is padded on purpose: it must come back trimmed to "PLA".
        var category = await repository.GetOrCreateCategoryAsync("  PLA ");
        await repository.AddCategoryToModelAsync("/lib/a.stl", category.Id);
        await repository.RecordSlicerSendAsync(["/lib/a.stl"], sent);
        // The second send is dated a day earlier. The count rises to 2, but the last-sent time
        // must stay at the later date.
        await repository.RecordSlicerSendAsync(["/lib/a.stl"], sent.AddDays(-1));
        await repository.SavePrintSetupAsync(Setup("/lib/a.stl", 1));
        await repository.SaveLibraryFolderAsync(new LibraryFolder("/lib", sent) { ItemCount = 2 });
        await repository.SaveEnabledFileTypesAsync(["stl", "3mf"]);
        await repository.SaveCustomFileFiltersAsync([new CustomFileFilter("Print", ["stl", "3mf"])]);

        // File-backed repositories are reopened so every read below comes from disk. Reopening the
        // memory kind would only give an empty store.
        repository = kind == "memory" ? repository : Open(kind);
        var models = (await repository.GetAllAsync()).OrderBy(m => m.FilePath).ToArray();
        Assert.Equal(["/lib/a.stl", "/lib/b.stl"], models.Select(m => m.FilePath));
        Assert.Equal((20.0, 10L), (models[0].WidthMm, models[0].FileSizeBytes));
        Assert.Equal([new Category(category.Id, "PLA")], models[0].Categories);
        Assert.Equal((2, sent), (models[0].SentToSlicerCount, models[0].LastSentToSlicerUtc));
        Assert.Equal(0, models[1].SentToSlicerCount);
        // The upper-case lookup must still find the lower-case ignored path.
        Assert.Contains("/LIB/SKIP.STL", await repository.GetIgnoredPathsAsync());
        Assert.Equal([Setup("/lib/a.stl", 1)], await repository.GetPrintSetupsAsync());
        Assert.Equal(("/lib", 2), (await repository.GetLibraryFoldersAsync()).Select(f => (f.Path, f.ItemCount)).Single());
        // File types are sorted first, so their stored order is not checked; the filter's
        // extensions below must keep their saved order.
        Assert.Equal(["3mf", "stl"], (await repository.GetEnabledFileTypesAsync()).Order());
        Assert.Equal(["stl", "3mf"], (await repository.GetCustomFileFiltersAsync()).Single().Extensions);
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("json")]
    [InlineData("memory")]
    public async Task Categories_AreReadOnceAndFollowRenameRemoveAndDelete(string kind)
    {
        var repository = Open(kind);
        await repository.UpsertAsync(Model("/lib/a.stl"));
        var pla = await repository.GetOrCreateCategoryAsync("PLA");
        var resin = await repository.GetOrCreateCategoryAsync("Resin");
        await repository.AddCategoryToModelAsync("/lib/a.stl", pla.Id);
        await repository.AddCategoryToModelAsync("/lib/a.stl", resin.Id);

        // The first read is thrown away. A second read must not list the model's categories twice.
        await repository.GetAllAsync();
        Assert.Equal(["PLA", "Resin"], (await repository.GetAllAsync()).Single().Categories.Select(c => c.Name).Order());

        await repository.RenameCategoryAsync(pla.Id, "PETG");
        // This unlinks Resin from the model only; the category itself must still exist.
        await repository.RemoveCategoryFromModelAsync("/lib/a.stl", resin.Id);
        Assert.Equal(["PETG"], (await repository.GetAllAsync()).Single().Categories.Select(c => c.Name));

        await repository.DeleteCategoryAsync(pla.Id);
        Assert.Empty((await repository.GetAllAsync()).Single().Categories);
        // The lookup ignores case and returns the existing category rather than creating one.
        Assert.Equal(resin, await repository.GetOrCreateCategoryAsync("resin"));
        Assert.Equal(["Resin"], (await repository.GetAllCategoriesAsync()).Select(c => c.Name));
        // A name that is blank once trimmed is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetOrCreateCategoryAsync("  "));
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("json")]
    [InlineData("memory")]
    public async Task SavesReplaceByPath_ForgettingDropsSideData_ClearKeepsSettings(string kind)
    {
        var repository = Open(kind);
        await repository.SaveAllAsync([Model("/lib/a.stl"), Model("/lib/b.stl")]);
        // Paths match regardless of case, so this replaces a.stl with size 99 instead of adding a
        // third model.
        await repository.SaveAllAsync([Model("/LIB/A.stl", 99)]);
        await repository.SavePrintSetupAsync(Setup("/lib/b.stl", 1));
        await repository.SavePrintSetupAsync(Setup("/lib/a.stl", 3));
        // Same path again with an earlier date: this save still replaces the day-3 one, leaving
        // days 2 and 1.
        await repository.SavePrintSetupAsync(Setup("/lib/a.stl", 2));
        await repository.SaveLibraryFolderAsync(new LibraryFolder("/lib", DateTime.UtcNow));
        // Folders also match by path regardless of case, so ItemCount becomes 5 on the single
        // folder.
        await repository.SaveLibraryFolderAsync(new LibraryFolder("/LIB", DateTime.UtcNow) { ItemCount = 5 });

        Assert.Equal([99L, 10L], (await repository.GetAllAsync()).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).Select(m => m.FileSizeBytes));
        Assert.Equal([2, 1], (await repository.GetPrintSetupsAsync()).Select(s => s.UpdatedUtc.Day));
        Assert.Equal(5, (await repository.GetLibraryFoldersAsync()).Single().ItemCount);

        var category = await repository.GetOrCreateCategoryAsync("PLA");
        await repository.AddCategoryToModelAsync("/lib/b.stl", category.Id);
        await repository.RecordSlicerSendAsync(["/lib/b.stl"], DateTime.UtcNow);
        await repository.IgnorePathAsync("/lib/b.stl");
        // Forgetting b drops its category link, its send count and its print setup, but its ignore
        // entry stays.
        await repository.DeleteIndexEntriesAsync(["/lib/b.stl"]);
        await repository.UpsertAsync(Model("/lib/b.stl"));
        // Eight concurrent inserts, then eight concurrent replacements. Each model must end with
        // its own size, 0 to 7, with no lost or duplicated rows.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(i => repository.UpsertAsync(Model($"/lib/c{i}.stl"))));
        await Task.WhenAll(Enumerable.Range(0, 8).Select(i => repository.UpsertAsync(Model($"/lib/c{i}.stl", i))));

        Assert.Equal(Enumerable.Range(0, 8), (await repository.GetAllAsync()).Where(m => m.Name[0] == 'c').OrderBy(m => m.Name).Select(m => (int)m.FileSizeBytes));
        var b = (await repository.GetAllAsync()).Single(m => m.Name == "b");
        Assert.Empty(b.Categories);
        Assert.Equal(0, b.SentToSlicerCount);
        Assert.Single(await repository.GetPrintSetupsAsync());
        Assert.Single(await repository.GetIgnoredPathsAsync());

        await repository.SaveEnabledFileTypesAsync(["stl"]);
        await repository.SaveCustomFileFiltersAsync([new CustomFileFilter("Print", ["stl"])]);
        // Clearing removes models, ignored paths, folders and categories. The file-type settings
        // must survive it.
        await repository.ClearLibraryAsync();

        Assert.Empty(await repository.GetAllAsync());
        Assert.Empty(await repository.GetIgnoredPathsAsync());
        Assert.Empty(await repository.GetLibraryFoldersAsync());
        Assert.Empty(await repository.GetAllCategoriesAsync());
        Assert.Equal(["stl"], await repository.GetEnabledFileTypesAsync());
        Assert.Single(await repository.GetCustomFileFiltersAsync());
    }
}
