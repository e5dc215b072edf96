/*
 * Persists a model library as a set of JSON files that share one base path: the model list plus
 * sibling files for ignored paths, categories, model-to-category links, slicer send history, print
 * setups, library folders, enabled file types and custom filters. Public methods hold one
 * instance-wide semaphore while they touch the files, either directly or through the methods they
 * call; GetIgnoredPathsAsync is the exception. Each read-modify-write goes through private
 * unguarded helpers so the gate is taken only once. Side data is keyed by model file path,
 * compared case-insensitively, and GetAllAsync joins category links and slicer history onto the
 * models at read time. A missing file, or one that fails JSON parsing, reads as an empty
 * collection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;

namespace ModelLibrary.Data.Repositories;

/// <summary>
/// Implements IModelRepository over the local file system; _gate is an instance field, so it
/// coordinates only callers that share this instance, not two instances pointed at the same path.
/// </summary>
public sealed class JsonModelRepository : IModelRepository
{
    /// <summary>
    /// Shared by every read and write; the web defaults use camelCase property names and match
    /// property names case-insensitively on read, and WriteIndented false keeps each file compact.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Base path of the model list; every other store path is this path plus a suffix, e.g.
    /// models.json gives models.json.ignored and models.json.categories, so all stores sit in one
    /// folder.
    /// </summary>
    private readonly string _filePath;
    private readonly string _ignoredPath;
    private readonly string _categoriesPath;
    private readonly string _modelCategoriesPath;
    private readonly string _slicerSendEventsPath;
    private readonly string _printSetupsPath;
    private readonly string _foldersPath;
    private readonly string _fileTypesPath;
    private readonly string _customFiltersPath;
    /// <summary>
    /// A count of one makes this an async mutex; it is not reentrant, so a method holding it must
    /// call only the unguarded helpers, never another gated public method, or it waits on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonModelRepository(string? filePath = null)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // With no argument the library lives in a ModelLibrary subfolder of the user's local
        // application data folder; nothing is created here, because folders are made on the first
        // write.
        _filePath = filePath ?? Path.Combine(appData, "ModelLibrary", "models.json");
        _ignoredPath = _filePath + ".ignored";
        _categoriesPath = _filePath + ".categories";
        _modelCategoriesPath = _filePath + ".modelcategories";
        _slicerSendEventsPath = _filePath + ".slicersends";
        _printSetupsPath = _filePath + ".printsetups";
        _foldersPath = _filePath + ".folders";
        _fileTypesPath = _filePath + ".filetypes";
        _customFiltersPath = _filePath + ".customfilters";
    }

    public async Task<IReadOnlyList<ModelItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var models = await ReadModelsAsync(cancellationToken);
            // Indexed by Id for the join below; ToDictionary throws if the categories file holds
            // two entries with the same Id.
            var categories = (await ReadCategoriesAsync(cancellationToken))
                .ToDictionary(c => c.Id);
            var modelCategories = await ReadModelCategoriesUnguardedAsync(cancellationToken);

            foreach (var model in models)
            {
                // Links are looked up case-insensitively by model path, and link ids with no
                // matching category are skipped rather than failing the read.
                if (modelCategories.TryGetValue(model.FilePath, out var ids))
                {
                    foreach (var id in ids)
                    {
                        if (categories.TryGetValue(id, out var category))
                        {
                            model.Categories.Add(category);
                        }
                    }
                }
            }

            var slicerEvents = await ReadSlicerSendEventsUnguardedAsync(cancellationToken);
            foreach (var model in models)
            {
                // Each send is stored as one tick value; e.g. ticks [t1, t3, t2] give a count of
                // 3, and the largest, t3, becomes the last send, read back as UTC.
                if (slicerEvents.TryGetValue(model.FilePath, out var ticks) && ticks.Count > 0)
                {
                    model.SentToSlicerCount = ticks.Count;
                    model.LastSentToSlicerUtc = new DateTime(ticks.Max(), DateTimeKind.Utc);
                }
            }

            return models;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpsertAsync(ModelItem model, CancellationToken cancellationToken = default)
    {
        // The read and the save run under one hold of the gate, so a concurrent save cannot land
        // between them and be overwritten by the copies read here. The gate is a SemaphoreSlim
        // and is not reentrant, so the unguarded helpers are used instead of GetAllAsync and
        // SaveAllAsync.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var models = await ReadModelsAsync(cancellationToken);
            // Identity is the file path compared without case, so an item whose path differs only
            // in letter case replaces the stored one wholesale; otherwise it is appended.
            var index = models.FindIndex(x => x.FilePath.Equals(model.FilePath, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                models[index] = model;
            }
            else
            {
                models.Add(model);
            }

            await WriteModelsAsync(models, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAllAsync(IEnumerable<ModelItem> models, CancellationToken cancellationToken = default)
    {
        // The caller's sequence is materialized before waiting, so any lazy enumeration runs
        // outside the gate and is fixed at this point.
        var snapshot = models.ToList();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Merge rather than replace: stored models absent from the argument are kept. E.g.
            // stored A and B, saved B2 and C, give A, B2, C, with B2 replacing B because both
            // share B's path.
            var merged = new Dictionary<string, ModelItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var existing in await ReadModelsAsync(cancellationToken))
            {
                merged[existing.FilePath] = existing;
            }

            foreach (var model in snapshot)
            {
                merged[model.FilePath] = model;
            }

            await WriteModelsAsync(merged.Values, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteModelsAsync(IEnumerable<ModelItem> models, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Serializes to a sibling .tmp file and only then moves it over the model list, so if
        // serialization throws or is cancelled the previous file is left as it was; File.Create
        // truncates any leftover .tmp on the next write.
        var temporaryPath = _filePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            // ToArray fixes the sequence before writing; the callers pass a list, an array or
            // dictionary values.
            await JsonSerializer.SerializeAsync(stream, models.ToArray(), Options, cancellationToken);
        }

        File.Move(temporaryPath, _filePath, overwrite: true);
    }


    public async Task ClearLibraryAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Deletes the model list and the six stores tied to it; the file-type and
            // custom-filter settings are not in this array and survive a clear.
            foreach (var file in new[]
                     {
                         _filePath,
                         _ignoredPath,
                         _categoriesPath,
                         _modelCategoriesPath,
                         _slicerSendEventsPath,
                         _printSetupsPath,
                         _foldersPath
                     })
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecordSlicerSendAsync(
        IReadOnlyCollection<string> filePaths,
        DateTime sentUtc,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before taking the gate and leaves the file untouched.
        if (filePaths.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var events = await ReadSlicerSendEventsUnguardedAsync(cancellationToken);
            foreach (var path in filePaths)
            {
                // Lookup is case-insensitive, so a path differing only in case adds to the
                // existing entry rather than making a new key.
                if (!events.TryGetValue(path, out var ticks))
                {
                    events[path] = ticks = new List<long>();
                }

                // Every call appends, so sending the same file twice keeps two entries; the raw
                // Ticks are stored without checking sentUtc's Kind.
                ticks.Add(sentUtc.Ticks);
            }

            await WriteSlicerSendEventsAsync(events, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }


    public async Task<IReadOnlyList<ModelPrintSetup>> GetPrintSetupsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var setups = await ReadPrintSetupsUnguardedAsync(cancellationToken);
            // Newest UpdatedUtc first; ToArray returns a snapshot independent of later writes.
            return setups.OrderByDescending(setup => setup.UpdatedUtc).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SavePrintSetupAsync(ModelPrintSetup setup, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Drops any setup for the same path, compared without case, and appends the new one,
            // so at most one setup per path is kept and the newest sits last in the file.
            var setups = (await ReadPrintSetupsUnguardedAsync(cancellationToken))
                .Where(existing => !existing.FilePath.Equals(setup.FilePath, StringComparison.OrdinalIgnoreCase))
                .Append(setup)
                .ToArray();

            var folder = Path.GetDirectoryName(_printSetupsPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // File.Create truncates and rewrites the setups file directly, without a temporary
            // file.
            await using var stream = File.Create(_printSetupsPath);
            await JsonSerializer.SerializeAsync(stream, setups, Options, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file, unparsable JSON and a literal null in the file all give an empty array.
    /// </summary>
    private async Task<IReadOnlyList<ModelPrintSetup>> ReadPrintSetupsUnguardedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_printSetupsPath))
        {
            return Array.Empty<ModelPrintSetup>();
        }

        try
        {
            await using var stream = File.OpenRead(_printSetupsPath);
            var setups = await JsonSerializer.DeserializeAsync<ModelPrintSetup[]>(stream, Options, cancellationToken);
            return setups ?? Array.Empty<ModelPrintSetup>();
        }
        catch (JsonException)
        {
            return Array.Empty<ModelPrintSetup>();
        }
    }

    public async Task RemoveMissingFilesAsync(CancellationToken cancellationToken = default)
    {
        // Takes the gate twice, once in GetAllAsync and again in DeleteIndexEntriesAsync,
        // releasing it in between; the File.Exists checks run with no lock held.
        var models = await GetAllAsync(cancellationToken);
        await DeleteIndexEntriesAsync(
            models.Where(x => !File.Exists(x.FilePath)).Select(x => x.FilePath).ToArray(),
            cancellationToken);
    }

    public async Task DeleteIndexEntriesAsync(
        IReadOnlyCollection<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        if (filePaths.Count == 0)
        {
            return;
        }

        // A case-insensitive set, so the Contains checks below match stored paths regardless of
        // case; built before waiting, so the argument is read outside the gate.
        var paths = filePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var models = await ReadModelsAsync(cancellationToken);
            var keptModels = models.Where(model => !paths.Contains(model.FilePath)).ToArray();
            // The model list is rewritten even when no path matched.
            await WriteModelsAsync(keptModels, cancellationToken);

            var modelCategories = await ReadModelCategoriesUnguardedAsync(cancellationToken);
            // Remove serves as the Count predicate: Count walks every path and removes each key as
            // a side effect, and a total above zero means something changed, so the file is
            // rewritten only then.
            if (paths.Count(modelCategories.Remove) > 0)
            {
                await WriteModelCategoriesAsync(modelCategories, cancellationToken);
            }

            var slicerEvents = await ReadSlicerSendEventsUnguardedAsync(cancellationToken);
            if (paths.Count(slicerEvents.Remove) > 0)
            {
                await WriteSlicerSendEventsAsync(slicerEvents, cancellationToken);
            }

            var setups = await ReadPrintSetupsUnguardedAsync(cancellationToken);
            var keptSetups = setups.Where(setup => !paths.Contains(setup.FilePath)).ToArray();
            // Rewritten only when at least one setup was filtered out.
            if (keptSetups.Length != setups.Count)
            {
                await using var stream = File.Create(_printSetupsPath);
                await JsonSerializer.SerializeAsync(stream, keptSetups, Options, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<LibraryFolder>> GetLibraryFoldersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadFoldersUnguardedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveLibraryFolderAsync(LibraryFolder folder, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var folders = await ReadFoldersUnguardedAsync(cancellationToken);
            // Folders are keyed by Path without case; a match replaces the whole stored record,
            // otherwise the folder is appended.
            var index = folders.FindIndex(existing =>
                existing.Path.Equals(folder.Path, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                folders[index] = folder;
            }
            else
            {
                folders.Add(folder);
            }

            await WriteFoldersAsync(folders, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveLibraryFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var folders = await ReadFoldersUnguardedAsync(cancellationToken);
            // RemoveAll returns how many records matched; zero means nothing to persist, so the
            // file is not touched.
            if (folders.RemoveAll(folder => folder.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                await WriteFoldersAsync(folders, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlySet<string>> GetEnabledFileTypesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing or unreadable file yields an empty set, which callers cannot tell apart
            // from a saved empty list.
            var extensions = await ReadJsonUnguardedAsync<List<string>>(_fileTypesPath, cancellationToken) ?? new List<string>();
            // The returned set compares without case, so entries differing only by letter case
            // collapse into one.
            return extensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveEnabledFileTypesAsync(
        IReadOnlyCollection<string> extensions,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Goes through the temporary-file write, so a save that throws during serialization
            // leaves the previous list in place.
            await WriteJsonUnguardedAsync(_fileTypesPath, extensions.ToArray(), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<CustomFileFilter>> GetCustomFileFiltersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Null from a missing or unparsable file becomes an empty list.
            return await ReadJsonUnguardedAsync<List<CustomFileFilter>>(_customFiltersPath, cancellationToken)
                   ?? new List<CustomFileFilter>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveCustomFileFiltersAsync(
        IReadOnlyList<CustomFileFilter> filters,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await WriteJsonUnguardedAsync(_customFiltersPath, filters.ToArray(), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null, not an empty value, for a missing file, JSON that fails to parse, or a literal
    /// null, and each caller picks its own empty default; other I/O errors, such as a locked file,
    /// still propagate.
    /// </summary>
    private static async Task<T?> ReadJsonUnguardedAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task WriteJsonUnguardedAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Same temporary-file pattern as WriteModelsAsync, placed next to the target, e.g.
        // models.json.filetypes.tmp.
        var temporaryPath = path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken);
        }

        File.Move(temporaryPath, path, overwrite: true);
    }

    private async Task<List<LibraryFolder>> ReadFoldersUnguardedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_foldersPath))
        {
            return new List<LibraryFolder>();
        }

        try
        {
            await using var stream = File.OpenRead(_foldersPath);
            // A literal null in the file reads as an empty list.
            var folders = await JsonSerializer.DeserializeAsync<List<LibraryFolder>>(stream, Options, cancellationToken)
                          ?? new List<LibraryFolder>();

            // Connectivity is intentionally runtime-only. It is never trusted from storage.
            return folders.Select(folder => folder with { IsOnline = true }).ToList();
        }
        catch (JsonException)
        {
            return new List<LibraryFolder>();
        }
    }

    private async Task WriteFoldersAsync(List<LibraryFolder> folders, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_foldersPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Rewrites the folders file directly with File.Create, truncating it first.
        await using var stream = File.Create(_foldersPath);
        await JsonSerializer.SerializeAsync(stream, folders, Options, cancellationToken);
    }

    /// <summary>
    /// This method does not take the gate; the two that change ignored paths take it around their
    /// read and write, so it can be called while the gate is held.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetIgnoredPathsAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_ignoredPath))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            await using var stream = File.OpenRead(_ignoredPath);
            var paths = await JsonSerializer.DeserializeAsync<HashSet<string>>(stream, Options, cancellationToken)
                        ?? new HashSet<string>();
            // The deserialized set uses the default case-sensitive comparer, so it is copied into
            // a case-insensitive one; entries differing only by case merge here.
            return new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public async Task IgnorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Copied into a new mutable set because the returned interface is read-only; the gate
            // stays held across read and write, so two concurrent ignores cannot drop each other's
            // entry.
            var ignored = (await GetIgnoredPathsAsync(cancellationToken)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ignored.Add(path);
            await WriteIgnoredAsync(ignored, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnignorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var ignored = (await GetIgnoredPathsAsync(cancellationToken)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Nothing removed means the path was not ignored, so the file is left alone; the
            // finally still releases the gate on this early return.
            if (!ignored.Remove(path))
            {
                return;
            }

            await WriteIgnoredAsync(ignored, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<Category>> GetAllCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Sorted by name without case.
            return (await ReadCategoriesAsync(cancellationToken))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Category> GetOrCreateCategoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // Null and whitespace-only names both trim to empty and are rejected before the gate is
        // taken.
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(name));
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var categories = await ReadCategoriesAsync(cancellationToken);
            // Matching ignores case, so a request for " Resin " returns an existing "resin"
            // category unchanged, keeping its stored spelling and Id.
            var existing = categories.FirstOrDefault(c => c.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                return existing;
            }

            // The new random Guid is the Id that model links and the join in GetAllAsync refer to.
            var created = new Category(Guid.NewGuid(), trimmed);
            var updated = new List<Category>(categories) { created };
            await WriteCategoriesAsync(updated, cancellationToken);
            return created;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RenameCategoryAsync(Guid categoryId, string newName, CancellationToken cancellationToken = default)
    {
        var trimmed = newName?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(newName));
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Only the record with the given Id gets the new name; an unknown Id leaves every name
            // as it was, though the file is still rewritten.
            var categories = (await ReadCategoriesAsync(cancellationToken))
                .Select(c => c.Id == categoryId ? c with { Name = trimmed } : c)
                .ToList();
            await WriteCategoriesAsync(categories, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteCategoryAsync(Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var categories = await ReadCategoriesAsync(cancellationToken);
            // Removes the category first, then strips its Id from every model's link list; model
            // entries left with an empty list keep their key.
            await WriteCategoriesAsync(categories.Where(c => c.Id != categoryId).ToList(), cancellationToken);

            var modelCategories = await ReadModelCategoriesUnguardedAsync(cancellationToken);
            foreach (var ids in modelCategories.Values)
            {
                ids.Remove(categoryId);
            }

            await WriteModelCategoriesAsync(modelCategories, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AddCategoryToModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var modelCategories = await ReadModelCategoriesUnguardedAsync(cancellationToken);
            // A model with no links gets a fresh list, and the Contains check keeps each Id at
            // most once per model.
            if (!modelCategories.TryGetValue(filePath, out var ids))
            {
                modelCategories[filePath] = ids = new List<Guid>();
            }

            if (!ids.Contains(categoryId))
            {
                ids.Add(categoryId);
            }

            await WriteModelCategoriesAsync(modelCategories, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveCategoryFromModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var modelCategories = await ReadModelCategoriesUnguardedAsync(cancellationToken);
            if (modelCategories.TryGetValue(filePath, out var ids))
            {
                ids.Remove(categoryId);
            }

            // The link file is rewritten even when the model had no entry or did not hold the Id.
            await WriteModelCategoriesAsync(modelCategories, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Used by GetAllAsync, UpsertAsync, SaveAllAsync and DeleteIndexEntriesAsync, each holding the
    /// gate; it returns a mutable list that those callers edit in place.
    /// </summary>
    private async Task<List<ModelItem>> ReadModelsAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return new List<ModelItem>();
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var models = await JsonSerializer.DeserializeAsync<List<ModelItem>>(stream, Options, cancellationToken);
            return models ?? new List<ModelItem>();
        }
        catch (JsonException)
        {
            return new List<ModelItem>();
        }
    }

    /// <summary>
    /// Takes no gate itself; it is called from gated public methods, including the join in
    /// GetAllAsync.
    /// </summary>
    private async Task<List<Category>> ReadCategoriesAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_categoriesPath))
        {
            return new List<Category>();
        }

        try
        {
            await using var stream = File.OpenRead(_categoriesPath);
            var cats = await JsonSerializer.DeserializeAsync<List<Category>>(stream, Options, cancellationToken);
            return cats ?? new List<Category>();
        }
        catch (JsonException)
        {
            return new List<Category>();
        }
    }

    private async Task WriteCategoriesAsync(List<Category> categories, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_categoriesPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Writes in place with File.Create, unlike the model list's temporary-file write.
        await using var stream = File.Create(_categoriesPath);
        await JsonSerializer.SerializeAsync(stream, categories, Options, cancellationToken);
    }

    private async Task<Dictionary<string, List<Guid>>> ReadModelCategoriesUnguardedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_modelCategoriesPath))
        {
            return new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            await using var stream = File.OpenRead(_modelCategoriesPath);
            // System.Text.Json builds the dictionary with the default case-sensitive comparer, so
            // it is copied into a case-insensitive one to match lookups elsewhere; two keys
            // differing only by case make that copy throw ArgumentException.
            var raw = await JsonSerializer.DeserializeAsync<Dictionary<string, List<Guid>>>(stream, Options, cancellationToken);
            return raw is null
                ? new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, List<Guid>>(raw, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task WriteModelCategoriesAsync(
        Dictionary<string, List<Guid>> modelCategories,
        CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_modelCategoriesPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await using var stream = File.Create(_modelCategoriesPath);
        await JsonSerializer.SerializeAsync(stream, modelCategories, Options, cancellationToken);
    }

    private async Task<Dictionary<string, List<long>>> ReadSlicerSendEventsUnguardedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_slicerSendEventsPath))
        {
            return new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            await using var stream = File.OpenRead(_slicerSendEventsPath);
            // Rewrapped with a case-insensitive comparer for the same reason as the category
            // links.
            var raw = await JsonSerializer.DeserializeAsync<Dictionary<string, List<long>>>(stream, Options, cancellationToken);
            return raw is null
                ? new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, List<long>>(raw, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task WriteSlicerSendEventsAsync(
        Dictionary<string, List<long>> events,
        CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_slicerSendEventsPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await using var stream = File.Create(_slicerSendEventsPath);
        await JsonSerializer.SerializeAsync(stream, events, Options, cancellationToken);
    }

    private async Task WriteIgnoredAsync(HashSet<string> ignored, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_ignoredPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Serializes the set as a JSON array of paths; the comparer is not stored, which is why
        // GetIgnoredPathsAsync rebuilds it on read.
        await using var stream = File.Create(_ignoredPath);
        await JsonSerializer.SerializeAsync(stream, ignored, Options, cancellationToken);
    }

}
