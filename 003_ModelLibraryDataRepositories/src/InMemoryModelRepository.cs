/*
 * Holds a model library in process memory: indexed models, ignored paths, categories and their
 * links to models, slicer send history, print setups, library folders, enabled file types and
 * custom filters. Models are stored by Id, but every side table is keyed by file path with
 * case-insensitive comparison. GetAllAsync joins category links and send history onto the stored
 * items at read time. UpsertCore evicts an older entry that has the same path but a different Id,
 * and DeleteIndexEntriesAsync drops the path-keyed data with the model. Each method finishes
 * synchronously and returns an already completed task, with no locking.
 */
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;

namespace ModelLibrary.Data.Repositories;

public sealed class InMemoryModelRepository : IModelRepository
{
    /// <summary>
    /// Models by Id; UpsertCore keeps only the newest Id for a given file path.
    /// </summary>
    private readonly Dictionary<Guid, ModelItem> _items = [];
    private readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, Category> _categories = [];
    /// <summary>
    /// Category Ids linked to each model path; a link may name an Id that is not in _categories,
    /// and GetAllAsync skips those.
    /// </summary>
    private readonly Dictionary<string, HashSet<Guid>> _modelCategories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One timestamp per recorded send; GetAllAsync derives the count and latest time from this
    /// list.
    /// </summary>
    private readonly Dictionary<string, List<DateTime>> _slicerSends = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ModelPrintSetup> _printSetups = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LibraryFolder> _folders = [];
    /// <summary>
    /// Replaced as a whole by SaveEnabledFileTypesAsync rather than edited in place;
    /// ClearLibraryAsync leaves it and _customFilters untouched.
    /// </summary>
    private HashSet<string> _enabledFileTypes = new(StringComparer.OrdinalIgnoreCase);
    private List<CustomFileFilter> _customFilters = [];

    public Task<IReadOnlyList<ModelItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The array is a snapshot of the collection, but its elements are the stored instances, so
        // the values set below stay on them.
        var items = _items.Values.ToArray();
        foreach (var item in items)
        {
            // Categories and slicer sends are keyed by file path, not Id, so they stay attached
            // when a model is re-upserted under a new Id. The stored item is mutated, so its
            // categories are rebuilt from the links on every call rather than added again.
            item.Categories.Clear();
            if (_modelCategories.TryGetValue(item.FilePath, out var ids))
            {
                foreach (var id in ids)
                {
                    if (_categories.TryGetValue(id, out var category))
                    {
                        item.Categories.Add(category);
                    }
                }
            }
        }

        foreach (var item in items)
        {
            // The list is never created empty by RecordSlicerSendAsync; the Count check still
            // keeps Max from throwing. Models with no sends keep their existing count and time.
            // Example: sends at 10:00 and 12:00 give a count of 2 and a last send of 12:00.
            if (_slicerSends.TryGetValue(item.FilePath, out var sends) && sends.Count > 0)
            {
                item.SentToSlicerCount = sends.Count;
                item.LastSentToSlicerUtc = sends.Max();
            }
        }

        return Task.FromResult<IReadOnlyList<ModelItem>>(items);
    }

    public Task UpsertAsync(ModelItem model, CancellationToken cancellationToken = default)
    {
        UpsertCore(model);

        return Task.CompletedTask;
    }

    public Task SaveAllAsync(IEnumerable<ModelItem> models, CancellationToken cancellationToken = default)
    {
        foreach (var model in models)
        {
            UpsertCore(model);
        }

        return Task.CompletedTask;
    }

    public Task ClearLibraryAsync(CancellationToken cancellationToken = default)
    {
        _items.Clear();
        _ignored.Clear();
        _categories.Clear();
        _modelCategories.Clear();
        _slicerSends.Clear();
        _printSetups.Clear();
        _folders.Clear();
        return Task.CompletedTask;
    }

    private void UpsertCore(ModelItem model)
    {
        // A linear, case-insensitive scan. Example: stored Id A at "C:\M\Cube.stl" and incoming Id
        // B at "c:\m\cube.STL" leave only B, and the path-keyed categories and sends carry over to
        // it.
        var existing = _items.Values.FirstOrDefault(item => item.FilePath.Equals(model.FilePath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && existing.Id != model.Id)
        {
            _items.Remove(existing.Id);
        }

        _items[model.Id] = model;
    }

    public Task RemoveMissingFilesAsync(CancellationToken cancellationToken = default)
    {
        // Each indexed path is checked on disk with File.Exists.
        var missingPaths = _items.Values
            .Select(x => x.FilePath)
            .Where(path => !File.Exists(path))
            .ToArray();

        return DeleteIndexEntriesAsync(missingPaths, cancellationToken);
    }

    public Task DeleteIndexEntriesAsync(IReadOnlyCollection<string> filePaths, CancellationToken cancellationToken = default)
    {
        // Paths collapse case-insensitively, so duplicates in the input are handled once.
        var paths = filePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToArray materialises the matches first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var item in _items.Where(x => paths.Contains(x.Value.FilePath)).ToArray())
        {
            _items.Remove(item.Key);
        }

        // Side tables are cleared for every requested path, even ones with no indexed model;
        // ignored paths are kept.
        foreach (var path in paths)
        {
            _modelCategories.Remove(path);
            _slicerSends.Remove(path);
            _printSetups.Remove(path);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LibraryFolder>> GetLibraryFoldersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LibraryFolder>>(_folders.ToArray());

    public Task SaveLibraryFolderAsync(LibraryFolder folder, CancellationToken cancellationToken = default)
    {
        // Folders match by path regardless of case; replacing in place keeps their order.
        var existingIndex = _folders.FindIndex(existing => existing.Path.Equals(folder.Path, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            _folders[existingIndex] = folder;
        }
        else
        {
            _folders.Add(folder);
        }

        return Task.CompletedTask;
    }

    public Task RemoveLibraryFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        _folders.RemoveAll(folder => folder.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        return Task.CompletedTask;
    }

    public Task<IReadOnlySet<string>> GetEnabledFileTypesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlySet<string>>(new HashSet<string>(_enabledFileTypes, StringComparer.OrdinalIgnoreCase));

    public Task SaveEnabledFileTypesAsync(IReadOnlyCollection<string> extensions, CancellationToken cancellationToken = default)
    {
        _enabledFileTypes = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CustomFileFilter>> GetCustomFileFiltersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<CustomFileFilter>>(_customFilters.ToArray());

    public Task SaveCustomFileFiltersAsync(IReadOnlyList<CustomFileFilter> filters, CancellationToken cancellationToken = default)
    {
        // The with expression copies each record and ToArray copies its Extensions, so later
        // changes to the caller's collections do not reach the stored filters.
        _customFilters = filters
            .Select(filter => filter with { Extensions = filter.Extensions.ToArray() })
            .ToList();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ModelPrintSetup>> GetPrintSetupsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ModelPrintSetup>>(_printSetups.Values
            .OrderByDescending(setup => setup.UpdatedUtc)
            .ToArray());

    public Task SavePrintSetupAsync(ModelPrintSetup setup, CancellationToken cancellationToken = default)
    {
        // One setup per path, regardless of case; the last save wins.
        _printSetups[setup.FilePath] = setup;
        return Task.CompletedTask;
    }

    public Task RecordSlicerSendAsync(IReadOnlyCollection<string> filePaths, DateTime sentUtc, CancellationToken cancellationToken = default)
    {
        foreach (var path in filePaths)
        {
            // A list is created on first send. Every path gets the same timestamp, and a path
            // repeated in the input is recorded twice.
            if (!_slicerSends.TryGetValue(path, out var sends))
            {
                _slicerSends[path] = sends = [];
            }
            sends.Add(sentUtc);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlySet<string>> GetIgnoredPathsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlySet<string>>(_ignored);

    public Task IgnorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        _ignored.Add(path);
        return Task.CompletedTask;
    }

    public Task UnignorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        _ignored.Remove(path);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Category>> GetAllCategoriesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Category>>(_categories.Values
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray());

    public Task<Category> GetOrCreateCategoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only names all trim to "" and are rejected.
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(name));
        }

        // Matching is on the trimmed name, regardless of case, so " Tools " returns an existing
        // "tools" instead of creating a second category.
        var existing = _categories.Values.FirstOrDefault(c => c.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return Task.FromResult(existing);
        }

        var category = new Category(Guid.NewGuid(), trimmed);
        _categories[category.Id] = category;
        return Task.FromResult(category);
    }

    public Task RenameCategoryAsync(Guid categoryId, string newName, CancellationToken cancellationToken = default)
    {
        var trimmed = newName?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(newName));
        }

        // An unknown Id is ignored without error.
        if (_categories.ContainsKey(categoryId))
        {
            // A new Category with the same Id replaces the old one, so model links, which hold
            // only the Id, pick up the new name on the next GetAllAsync.
            _categories[categoryId] = new Category(categoryId, trimmed);
        }
        return Task.CompletedTask;
    }

    public Task DeleteCategoryAsync(Guid categoryId, CancellationToken cancellationToken = default)
    {
        // The Id is also stripped from every model's link set; sets left empty stay in the
        // dictionary.
        _categories.Remove(categoryId);
        foreach (var set in _modelCategories.Values)
        {
            set.Remove(categoryId);
        }
        return Task.CompletedTask;
    }

    public Task AddCategoryToModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        if (!_modelCategories.TryGetValue(filePath, out var ids))
        {
            // Neither the category nor the path is checked to exist; being a HashSet, adding the
            // same link twice has no effect.
            _modelCategories[filePath] = ids = [];
        }
        ids.Add(categoryId);
        return Task.CompletedTask;
    }

    public Task RemoveCategoryFromModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        // A path with no links is a no-op.
        if (_modelCategories.TryGetValue(filePath, out var ids))
        {
            ids.Remove(categoryId);
        }
        return Task.CompletedTask;
    }
}
