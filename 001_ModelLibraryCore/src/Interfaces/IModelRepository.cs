using ModelLibrary.Core.Models;

namespace ModelLibrary.Core.Interfaces;

public interface IModelRepository
{
    /// <summary>
    /// Every indexed model in the library.
    /// </summary>
    Task<IReadOnlyList<ModelItem>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the model or replaces its existing index entry.
    /// </summary>
    Task UpsertAsync(ModelItem model, CancellationToken cancellationToken = default);

    Task SaveAllAsync(IEnumerable<ModelItem> models, CancellationToken cancellationToken = default);

    /// <summary>
    /// Empties the library index.
    /// </summary>
    Task ClearLibraryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops index entries whose files no longer exist on disk.
    /// </summary>
    Task RemoveMissingFilesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Ignored paths are kept out of the index until unignored.
    /// </summary>
    Task<IReadOnlySet<string>> GetIgnoredPathsAsync(CancellationToken cancellationToken = default);

    Task IgnorePathAsync(string path, CancellationToken cancellationToken = default);

    Task UnignorePathAsync(string path, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Category>> GetAllCategoriesAsync(CancellationToken cancellationToken = default);

    /// <summary>Finds a category by case-insensitive name, creating it if missing.</summary>
    Task<Category> GetOrCreateCategoryAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames the category identified by the given id.
    /// </summary>
    Task RenameCategoryAsync(Guid categoryId, string newName, CancellationToken cancellationToken = default);

    /// <summary>Deletes a category and removes it from any model index entries.</summary>
    Task DeleteCategoryAsync(Guid categoryId, CancellationToken cancellationToken = default);

    /// <summary>Assigns a category to a model's index entry. No-op if the model isn't indexed.</summary>
    Task AddCategoryToModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the category from the model's index entry.
    /// </summary>
    Task RemoveCategoryFromModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default);

    /// <summary>Records that the given files were sent to the print slicer at the given time.</summary>
    Task RecordSlicerSendAsync(IReadOnlyCollection<string> filePaths, DateTime sentUtc, CancellationToken cancellationToken = default);

    /// <summary>Every saved print setup, oldest to newest.</summary>
    Task<IReadOnlyList<ModelPrintSetup>> GetPrintSetupsAsync(CancellationToken cancellationToken = default);

    /// <summary>Records a print setup; newest entries are written last.</summary>
    Task SavePrintSetupAsync(ModelPrintSetup setup, CancellationToken cancellationToken = default);

    /// <summary>Every folder the app watches for models, in the order they were added.</summary>
    Task<IReadOnlyList<LibraryFolder>> GetLibraryFoldersAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds a watched folder, or refreshes its settings if the path is already known.</summary>
    Task SaveLibraryFolderAsync(LibraryFolder folder, CancellationToken cancellationToken = default);

    /// <summary>Stops watching a folder. Leaves already-indexed files where they are.</summary>
    Task RemoveLibraryFolderAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Forgets the given files from the index without ignoring the paths.</summary>
    Task DeleteIndexEntriesAsync(IReadOnlyCollection<string> filePaths, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extensions of the file types the library currently indexes.
    /// </summary>
    Task<IReadOnlySet<string>> GetEnabledFileTypesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the full set of enabled extensions.
    /// </summary>
    Task SaveEnabledFileTypesAsync(IReadOnlyCollection<string> extensions, CancellationToken cancellationToken = default);

    /// <summary>
    /// User-defined file filters, as stored.
    /// </summary>
    Task<IReadOnlyList<CustomFileFilter>> GetCustomFileFiltersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the whole filter list at once.
    /// </summary>
    Task SaveCustomFileFiltersAsync(IReadOnlyList<CustomFileFilter> filters, CancellationToken cancellationToken = default);
}
