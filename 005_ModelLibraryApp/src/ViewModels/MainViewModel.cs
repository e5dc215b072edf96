/*
 * Keeps a 3D-model library in memory, in a dictionary keyed by file path without regard to case,
 * and filters and sorts it for display. It keeps that dictionary in step with a repository, a
 * folder watcher and a background thumbnail queue. Models enter through InitializeAsync, through
 * folder scans and watcher events that all pass through ApplyLibraryChangesAsync, and through
 * AddFilesAsync and RestoreHiddenItemsAsync; each of these merges items with AddModelCore and then
 * calls RefreshFilteredModels to rebuild the visible list. Scans and file-type changes are
 * serialized by one semaphore and repository writes by another, and wherever both are held the
 * scan gate is taken first. Thumbnail jobs carry a library generation number, so after a reset any
 * result from an older generation is dropped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows.Threading;
using ModelLibrary.App.Services;
using ModelLibrary.Indexing.FileScanner;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;
using ModelLibrary.Data.Repositories;
using ModelLibrary.Indexing.FileWatcher;
using ModelLibrary.Indexing.Library;

namespace ModelLibrary.App.ViewModels;

/// <summary>
/// Property changes go out through PropertyChanged by way of SetField and OnPropertyChanged.
/// Derived properties such as the card sizes and the filter labels have no backing field, so the
/// setters they depend on announce them by name.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The single "all files" option. It is the fallback whenever the current file-type selection
    /// cannot be matched, and RefreshFilteredModels skips type filtering while it is selected.
    /// </summary>
    public static readonly FileTypeFilterOption AllFileTypesOption = new(FileTypeChoices.AllFilesName, [], FileTypeFilterKind.AllFiles);
    /// <summary>
    /// Both sentinels carry Guid.Empty. The filtering code and SetModelCategoryAsync read
    /// Guid.Empty as "no category", and each sentinel sits at index 0 of its collection.
    /// </summary>
    private static readonly Category AllCategoriesSentinel = new(Guid.Empty, "All Categories");
    private static readonly Category NoCategorySentinel = new(Guid.Empty, "No Category");

    /// <summary>
    /// With 8 logical processors this starts 4 thumbnail workers; with 2 processors 2/2 gives 1,
    /// and the floor raises it to 2.
    /// </summary>
    private static readonly int ThumbnailConcurrency = Math.Max(2, Environment.ProcessorCount / 2);
    /// <summary>
    /// SaveWhenDueAsync uses this interval to space out background saves measured from
    /// _lastSaveUtc, so many RequestSave calls in a burst end in a single write.
    /// </summary>
    private static readonly TimeSpan MinimumSaveInterval = TimeSpan.FromSeconds(5);
    private readonly ModelFileScanner _scanner = new();
    private readonly IModelRepository _repository;
    private readonly LibraryFolderService _libraryFolders;
    private readonly IThumbnailService _thumbnailService;
    /// <summary>
    /// Paths the person has hidden, mirrored in the repository. They are left out at load and in
    /// scan results, and they stay out until AddFilesAsync or RestoreHiddenItemsAsync takes them
    /// off the list.
    /// </summary>
    private readonly HashSet<string> _ignoredPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null when no WPF Application exists. OnUiThreadAsync then runs its actions inline.
    /// </summary>
    private readonly Dispatcher? _dispatcher = System.Windows.Application.Current?.Dispatcher;
    /// <summary>
    /// Loaded once at construction; every method that changes the folder filter saves it back
    /// through FolderFilterStore.
    /// </summary>
    private readonly FolderFilterState _folderFilter = FolderFilterStore.Load();
    /// <summary>
    /// The library itself. Because the comparer ignores case, two spellings of a path that differ
    /// only in case share one entry, and every lookup and removal by path relies on this.
    /// </summary>
    private readonly Dictionary<string, ModelItem> _modelsByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unbounded, so QueueThumbnails never waits. Each job records the library generation at the
    /// moment it was queued.
    /// </summary>
    private readonly Channel<(ModelItem Model, int Generation)> _thumbnailQueue = Channel.CreateUnbounded<(ModelItem Model, int Generation)>();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Replaced with a fresh source on every reset; a worker reads the current token only when it
    /// starts generating a thumbnail.
    /// </summary>
    private CancellationTokenSource _thumbnailGenerationCancellation = new();
    /// <summary>
    /// Bumped by ResetLibraryAsync and read with Volatile.Read by the workers to decide whether a
    /// job or its result is stale.
    /// </summary>
    private int _libraryGeneration;
    /// <summary>
    /// Created on the first QueueThumbnails call and never restarted.
    /// </summary>
    private Task[]? _thumbnailWorkers;
    /// <summary>
    /// Held around every repository write of model rows and around changes to the dictionary that
    /// go with those writes.
    /// </summary>
    private readonly SemaphoreSlim _persistenceGate = new(1, 1);
    /// <summary>
    /// Serializes folder scans, watcher updates and file-type saves, so only one of them computes
    /// changes against the dictionary at a time.
    /// </summary>
    private readonly SemaphoreSlim _librarySyncGate = new(1, 1);
    /// <summary>
    /// Serializes watcher reconfiguration, because several scans can finish and ask for it close
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _watcherRefreshGate = new(1, 1);
    private readonly ModelFolderWatcher _folderWatcher = new();
    /// <summary>
    /// True for the whole of a reset. PersistAsync, RequestSave and SetFavoriteAsync check it so a
    /// save cannot write the old library back after it has been cleared.
    /// </summary>
    private bool _resetting;
    /// <summary>
    /// 0 or 1, changed only through Interlocked, so at most one delayed save is waiting at any
    /// time.
    /// </summary>
    private int _savePending;
    private DateTime _lastSaveUtc = DateTime.MinValue;
    /// <summary>
    /// Set while FilteredModels is replaced, so the null that a bound list control pushes into
    /// SelectedModel during the swap is ignored.
    /// </summary>
    private bool _rebinding;
    private IReadOnlyList<ModelItem> _filteredModels = [];
    private string _searchText = string.Empty;
    private FileTypeFilterOption _fileTypeFilter = AllFileTypesOption;
    /// <summary>
    /// Set while FileTypeOptions is swapped, so the FileTypeFilter setter ignores the null a bound
    /// combo pushes when its items change.
    /// </summary>
    private bool _reloadingFileTypes;
    /// <summary>
    /// Null means file types have never been chosen. NeedsFileTypeSetup reports that state, and
    /// EnabledFileTypes then falls back to the full catalog.
    /// </summary>
    private IReadOnlySet<string>? _enabledFileTypes;
    private IReadOnlyList<CustomFileFilter> _customFileFilters = [];
    private string _sortOption = "Name";
    /// <summary>
    /// Each sort option remembers its own direction. SortDescending looks up the current SortOption
    /// here, so a SortOption that is not one of these keys makes it throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, bool> _sortDescendingByOption = new()
    {
        ["Name"] = false,
        ["Date Modified"] = true,
        ["Date Added"] = true,
        ["File Size"] = true,
        ["File Type"] = false,
        ["Slice Date"] = true
    };
    private ModelItem? _selectedModel;
    private bool _favoritesOnly;
    private string _statusText = "Choose a folder to begin indexing your 3D model library.";
    private string _libraryViewMode = "Grid";
    /// <summary>
    /// The default lies inside the 82–150 range that the ThumbnailSize setter enforces.
    /// </summary>
    private double _thumbnailSize = 120;
    private bool _isLibraryLoaded;
    private Category _categoryFilter = AllCategoriesSentinel;

    /// <summary>
    /// Both dependencies fall back to concrete defaults. The watcher events only queue work on the
    /// UI thread and discard the returned tasks; the Quietly methods catch their own exceptions and
    /// report them in StatusText.
    /// </summary>
    public MainViewModel(IModelRepository? repository = null, IThumbnailService? thumbnailService = null)
    {
        _repository = repository ?? new SqliteModelRepository();
        LibraryStatus = new LibraryStatusViewModel(null);
        _libraryFolders = new LibraryFolderService(_repository, _scanner);
        _thumbnailService = thumbnailService ?? new StlThumbnailService();
        // Built before InitializeAsync has read the saved choices, so at this point it reflects
        // every catalog extension and no custom filters.
        FileTypeOptions = FileTypeChoices.BuildOptions(AllFileTypesOption, EnabledFileTypes, _customFileFilters);
        // The watcher asks the scanner which files it wants, so changing the scanner's
        // EnabledExtensions in SetEnabledFileTypes also changes which file events reach the
        // library.
        _folderWatcher.IsWantedFile = _scanner.IsEnabledFile;
        _folderWatcher.FilesChanged += (_, changes) => _ = OnUiThreadAsync(() => _ = ApplyWatchedChangesQuietlyAsync(changes.Paths));
        _folderWatcher.RescanRequested += (_, folder) => _ = OnUiThreadAsync(() => _ = RescanFolderQuietlyAsync(folder));
        // The dictionary is still empty here, so FilteredModels starts empty and the labels start
        // in a consistent state.
        RefreshFilteredModels();
    }

    public LibraryStatusViewModel LibraryStatus { get; }

    public event EventHandler<LibraryFoldersChangedEventArgs>? LibraryFoldersChanged;

    /// <summary>
    /// A live view of the dictionary's values, not a copy; it reflects later additions and
    /// removals.
    /// </summary>
    public IReadOnlyCollection<ModelItem> Models => _modelsByPath.Values;

    public FolderFilterState FolderFilter => _folderFilter;

    /// <summary>
    /// For example, 1200 selected folders gives "Show: 1,200 folders" with the current culture's
    /// group separator, and 0 means no folder is selected, so every folder shows.
    /// </summary>
    public string FolderFilterLabel =>
        FolderFilter.SelectedCount switch
        {
            0 => "Show: All folders",
            1 => "Show: 1 folder",
            var count => $"Show: {count:N0} folders"
        };

    public bool IsFolderFilterActive => _folderFilter.HasSelection;

    /// <summary>
    /// Each kind of filter counts at most once. A search for "cube" with favorites only gives 2,
    /// and either category sentinel adds nothing because its Id is Guid.Empty.
    /// </summary>
    public int ActiveFilterCount =>
        (IsFolderFilterActive ? 1 : 0)
        + (FavoritesOnly ? 1 : 0)
        + (string.IsNullOrWhiteSpace(SearchText) ? 0 : 1)
        + (FileTypeFilter.IsAllFiles ? 0 : 1)
        + (CategoryFilter.Id == Guid.Empty ? 0 : 1);

    public bool HasActiveFilters => ActiveFilterCount > 0;

    public string ClearFiltersLabel => $"Clear filters ({ActiveFilterCount})";

    /// <summary>
    /// False until InitializeAsync has finished, successfully or not, so the empty-library message
    /// does not flash before the saved index is read.
    /// </summary>
    public bool IsLibraryEmpty => _isLibraryLoaded && _modelsByPath.Count == 0;

    /// <summary>
    /// Separates "filters hide everything" from "the library has nothing in it"; both cannot be
    /// true at once.
    /// </summary>
    public bool HasNoMatches => _modelsByPath.Count > 0 && FilteredModels.Count == 0;

    public void SetFolderFilter(string folderPath, bool selected)
        => SetFolderFilters([(folderPath, selected)]);

    /// <summary>
    /// Applies every change first, then saves and refreshes once, so selecting many folders costs a
    /// single store write and a single list rebuild.
    /// </summary>
    public void SetFolderFilters(IEnumerable<(string FolderPath, bool Selected)> changes)
    {
        foreach (var (folderPath, selected) in changes)
        {
            _folderFilter.SetFolder(folderPath, selected);
        }

        FolderFilterStore.Save(_folderFilter);
        OnPropertyChanged(nameof(FolderFilterLabel));
        RefreshFilteredModels();
    }

    public void ShowAllFolders()
    {
        _folderFilter.ShowAll();
        FolderFilterStore.Save(_folderFilter);
        OnPropertyChanged(nameof(FolderFilterLabel));
        RefreshFilteredModels();
    }

    /// <summary>
    /// Resets every filter by writing the backing fields through SetField, which raises the change
    /// notifications but skips the property setters. That way RefreshFilteredModels runs once at
    /// the end instead of once per filter.
    /// </summary>
    public void ShowAllFiles()
    {
        _folderFilter.ShowAll();
        FolderFilterStore.Save(_folderFilter);
        OnPropertyChanged(nameof(FolderFilterLabel));
        SetField(ref _searchText, string.Empty, nameof(SearchText));
        SetField(ref _fileTypeFilter, AllFileTypesOption, nameof(FileTypeFilter));
        SetField(ref _categoryFilter, AllCategoriesSentinel, nameof(CategoryFilter));
        SetField(ref _favoritesOnly, false, nameof(FavoritesOnly));
        RefreshFilteredModels();
    }

    public IReadOnlyList<ModelItem> FilteredModels
    {
        get => _filteredModels;
        // ModelCountLabel is raised as well because it is computed from the count of this list.
        private set
        {
            _filteredModels = value;
            OnPropertyChanged(nameof(FilteredModels));
            OnPropertyChanged(nameof(ModelCountLabel));
        }
    }

    public ObservableCollection<ModelProperty> SelectedProperties { get; } = [];
    /// <summary>
    /// The sentinel must stay at index 0; InsertCategorySorted, ReplaceCategoryIfPresent and
    /// RemoveCategoryIfPresent all assume it.
    /// </summary>
    public ObservableCollection<Category> AllCategories { get; } = [AllCategoriesSentinel];
    public ObservableCollection<Category> AssignableCategories { get; } = [NoCategorySentinel];
    public Category CategoryFilter
    {
        get => _categoryFilter;
        set
        {
            // A null from the view falls back to "All Categories", so CategoryFilter is never
            // null.
            if (SetField(ref _categoryFilter, value ?? AllCategoriesSentinel))
            {
                RefreshFilteredModels();
            }
        }
    }
    public bool FavoritesOnly
    {
        get => _favoritesOnly;
        set
        {
            if (SetField(ref _favoritesOnly, value))
            {
                RefreshFilteredModels();
            }
        }
    }
    public IReadOnlyList<string> SortOptions { get; } =
    [
        "Name",
        "Date Modified",
        "Date Added",
        "File Size",
        "File Type",
        "Slice Date"
    ];
    public IReadOnlyList<FileTypeFilterOption> FileTypeOptions { get; private set; }
    public IReadOnlyList<string> LibraryViewModes { get; } = ["Grid", "Compact", "Large"];
    public FileTypeFilterOption FileTypeFilter
    {
        get => _fileTypeFilter;
        set
        {
            // During RebuildFileTypeOptions the combo may push null; ignoring it keeps the
            // selection, which the rebuild then restores itself.
            if (value is null && _reloadingFileTypes)
            {
                return;
            }

            if (SetField(ref _fileTypeFilter, value ?? AllFileTypesOption))
            {
                RefreshFilteredModels();
            }
        }
    }

    private void RebuildFileTypeOptions()
    {
        // The preserved option is matched by kind and by name without regard to case. If a custom
        // filter has been deleted, its selection falls back to all files.
        var options = FileTypeChoices.BuildOptions(AllFileTypesOption, EnabledFileTypes, _customFileFilters);
        // Keep the same kind and name selected; otherwise WPF quietly clears the combo.
        var preserved = FileTypeFilter.IsAllFiles
            ? AllFileTypesOption
            : options.FirstOrDefault(option => option.Kind == FileTypeFilter.Kind
                && option.Name.Equals(FileTypeFilter.Name, StringComparison.OrdinalIgnoreCase))
              ?? AllFileTypesOption;
        // The flag covers only the swap and notification, and the finally block clears it even if
        // a handler throws.
        _reloadingFileTypes = true;
        try
        {
            FileTypeOptions = options;
            OnPropertyChanged(nameof(FileTypeOptions));
        }
        finally
        {
            _reloadingFileTypes = false;
        }

        // Assigned to the field directly, so the setter's equality check cannot hide the change
        // when the preserved option equals the old one; the notification and refresh are then done
        // by hand.
        _fileTypeFilter = preserved;
        OnPropertyChanged(nameof(FileTypeFilter));
        RefreshFilteredModels();
    }

    public bool NeedsFileTypeSetup
        => _enabledFileTypes is null;

    // All 3D files until the person has chosen otherwise, so nothing changes
    // behind their back.
    public IReadOnlySet<string> EnabledFileTypes
        => _enabledFileTypes ?? FileTypeCatalog.AllExtensions;

    /// <summary>
    /// Derived from the formats of the files already in the library, so its result changes as the
    /// library changes.
    /// </summary>
    public IReadOnlySet<string> DefaultFileTypes
        => FileTypeCatalog.DefaultsFor(_modelsByPath.Values.Select(model => model.Format));

    public IReadOnlyList<CustomFileFilter> CustomFileFilters => _customFileFilters;

    public bool IsFileTypeOn(string path) => _scanner.IsEnabledFile(path);

    // Distinct supported formats among `paths` that are switched off right now—
    // so the person hears about them even though the scan skipped them.
    public IReadOnlyList<FileTypeInfo> FindTurnedOffTypes(IEnumerable<string> paths)
        => paths
            .Where(path => ModelFileScanner.IsSupportedFile(path, includeMedia: true)
                && !_scanner.IsEnabledFile(path))
            .Select(path => FileTypeCatalog.FindType(Path.GetExtension(path)))
            .OfType<FileTypeInfo>()
            .Distinct()
            .ToArray();

    // What switching to `extensions` would do, before anything is saved to the library.
    public FileTypeChange PreviewFileTypeChange(IEnumerable<string> extensions)
    {
        // Both sets are compared on expanded extensions, so paired extensions are switched on or
        // off together.
        var wanted = FileTypeCatalog.ExpandPairs(extensions);
        var current = EnabledFileTypes;

        // If current holds STL, OBJ and 3MF and wanted holds STL and STEP, switchedOn is STEP,
        // turnedOff is OBJ and 3MF, and leaving lists every loaded model whose normalized
        // extension is OBJ or 3MF.
        var switchedOn = wanted.Where(extension => !current.Contains(extension))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var turnedOff = current.Where(extension => !wanted.Contains(extension))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var leaving = _modelsByPath.Values
            .Where(model => turnedOff.Contains(FileTypeCatalog.NormalizeExtension(Path.GetExtension(model.FilePath))))
            .ToArray();

        return new FileTypeChange(switchedOn, turnedOff, leaving);
    }

    // Switching a type off removes its files from the library; switching it on
    // waits for the next time a folder is indexed. Nothing touches the files
    // themselves, and the decision is remembered across restarts.
    public async Task<FileTypeChange> SaveFileTypesAsync(IEnumerable<string> extensions)
    {
        var wanted = FileTypeCatalog.ExpandPairs(extensions);
        // Rejected before any gate is taken, so an empty choice changes nothing.
        if (wanted.Count == 0)
        {
            throw new ArgumentException("Choose at least one file type.", nameof(extensions));
        }

        // Read the state before any await—a first-run setup hasn't applied the
        // new checkboxes yet.
        var wasSetUp = !NeedsFileTypeSetup;

        FileTypeChange change;
        // The scan gate comes first, so no scan or watcher update can merge files of a type that
        // is being switched off. The persistence gate follows, so no save writes removed rows back
        // while they are being deleted.
        await _librarySyncGate.WaitAsync();
        try
        {
            await _persistenceGate.WaitAsync();
            try
            {
                // Computed inside both gates, so the list of models that will leave matches the
                // dictionary that is about to be pruned.
                change = PreviewFileTypeChange(wanted);
                // Sorted by ordinal comparison, so the stored list has a stable order. If this
                // write throws, the in-memory choice and the scanner are left as they were.
                await _repository.SaveEnabledFileTypesAsync([.. wanted.Order(StringComparer.Ordinal)]);
                SetEnabledFileTypes(wanted);

                if (change.TurnedOff.Count > 0)
                {
                    // Repository rows are included as well as the dictionary's keys. Rows that
                    // never reached memory, such as those skipped at load because their file was
                    // missing or already switched off, are deleted too.
                    var saved = await _repository.GetAllAsync();
                    var stale = saved.Select(model => model.FilePath)
                        .Concat(_modelsByPath.Keys)
                        .Where(path => change.TurnedOff.Contains(
                            FileTypeCatalog.NormalizeExtension(Path.GetExtension(path))))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    await _repository.DeleteIndexEntriesAsync(stale);
                    foreach (var path in stale)
                    {
                        _modelsByPath.Remove(path);
                    }
                }
            }
            finally
            {
                _persistenceGate.Release();
            }
        }
        finally
        {
            _librarySyncGate.Release();
        }

        // Runs after both gates are released. It rebuilds the options and also refreshes
        // FilteredModels, so the removed models disappear from view.
        RebuildFileTypeOptions();

        // The selected model may have been among those removed, in which case the rebuild above
        // cleared the selection.
        if (SelectedModel is null)
        {
            SelectedModel = FilteredModels.FirstOrDefault();
        }

        // On a first run where nothing was switched on or off, neither branch applies and
        // StatusText is left as it was.
        if (change.ItemsLeaving.Count > 0)
        {
            StatusText = "File types saved. " + FileTypeChoices.DescribeItems(change.ItemsLeaving)
                + " left the library. Your files were not changed.";
        }
        else if (wasSetUp || !change.IsEmpty)
        {
            StatusText = "File types saved.";
        }

        // Keep the folder rows truthful when files leave the library.
        if (change.TurnedOff.Count > 0)
        {
            // Every library folder is recounted, because a switched-off type can have had files
            // under any of them.
            var folders = await _repository.GetLibraryFoldersAsync();
            await RefreshFolderItemCountsAsync(folders.Select(folder => folder.Path));
        }

        return change;
    }

    /// <summary>
    /// Null is passed on to the scanner as well, which returns both of them to the "not set up"
    /// state.
    /// </summary>
    private void SetEnabledFileTypes(IReadOnlySet<string>? extensions)
    {
        _enabledFileTypes = extensions;
        _scanner.EnabledExtensions = extensions;
        OnPropertyChanged(nameof(NeedsFileTypeSetup));
        OnPropertyChanged(nameof(EnabledFileTypes));
    }

    public async Task SaveCustomFileFiltersAsync(IReadOnlyList<CustomFileFilter> filters)
    {
        // Names are trimmed; extensions are normalized, then empty results are dropped and
        // duplicates removed. For example, a filter whose extensions hold the same extension twice
        // is saved with it once.
        var normalized = filters
            .Select(filter => new CustomFileFilter(
                filter.Name.Trim(),
                filter.Extensions
                    .Select(FileTypeCatalog.NormalizeExtension)
                    .Where(extension => extension.Length > 0)
                    .Distinct()
                    .ToArray()))
            .ToArray();

        // Saved before the in-memory list changes, so a failed write leaves the old filters in
        // place.
        await _repository.SaveCustomFileFiltersAsync(normalized);
        _customFileFilters = normalized;
        OnPropertyChanged(nameof(CustomFileFilters));
        RebuildFileTypeOptions();
    }

    public string SearchText { get => _searchText; set { if (SetField(ref _searchText, value)) RefreshFilteredModels(); } }
    /// <summary>
    /// SortDescending is raised too, because each option keeps its own direction in
    /// _sortDescendingByOption.
    /// </summary>
    public string SortOption
    {
        get => _sortOption;
        set
        {
            if (!SetField(ref _sortOption, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SortDescending));
            RefreshFilteredModels();
        }
    }
    /// <summary>
    /// Switching from Name to File Size flips SortDescending from false to true without the person
    /// touching it, because File Size defaults to descending.
    /// </summary>
    public bool SortDescending
    {
        get => _sortDescendingByOption[_sortOption];
        set
        {
            if (_sortDescendingByOption[_sortOption] == value)
            {
                return;
            }

            _sortDescendingByOption[_sortOption] = value;
            OnPropertyChanged(nameof(SortDescending));
            RefreshFilteredModels();
        }
    }
    public string LibraryViewMode
    {
        get => _libraryViewMode;
        set
        {
            if (!SetField(ref _libraryViewMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CardWidth));
            OnPropertyChanged(nameof(CardHeight));
            OnPropertyChanged(nameof(ThumbnailFrameHeight));
            OnPropertyChanged(nameof(ItemCellWidth));
            OnPropertyChanged(nameof(ItemCellHeight));
        }
    }
    public double ThumbnailSize
    {
        get => _thumbnailSize;
        set
        {
            // For example, 200 becomes 150 and 50 becomes 82. A change smaller than 0.1 after
            // clamping raises no notifications at all.
            var coerced = Math.Clamp(value, 82, 150);
            if (Math.Abs(_thumbnailSize - coerced) < 0.1)
            {
                return;
            }

            _thumbnailSize = coerced;
            OnPropertyChanged(nameof(ThumbnailSize));
            OnPropertyChanged(nameof(CardWidth));
            OnPropertyChanged(nameof(CardHeight));
            OnPropertyChanged(nameof(ThumbnailFrameHeight));
            OnPropertyChanged(nameof(ItemCellWidth));
            OnPropertyChanged(nameof(ItemCellHeight));
        }
    }
    /// <summary>
    /// At size 120, Compact gives 96, Large gives 132 and Grid gives 120.
    /// </summary>
    public double ThumbnailFrameHeight => LibraryViewMode switch
    {
        "Compact" => Math.Min(ThumbnailSize, 96),
        "Large" => Math.Max(ThumbnailSize, 132),
        _ => ThumbnailSize
    };
    /// <summary>
    /// Grid at size 150 gives max(178, 210) = 210, and at size 100 it gives 178. Large at 150 gives
    /// max(204, 228) = 228, and Compact is always 158.
    /// </summary>
    public double CardWidth => LibraryViewMode switch
    {
        "Compact" => 158,
        "Large" => Math.Max(204, ThumbnailSize + 78),
        _ => Math.Max(178, ThumbnailSize + 60)
    };
    /// <summary>
    /// At size 120, Grid gives 120 + 112 = 232 and Large gives 132 + 124 = 256, because the Large
    /// frame is at least 132 high. Compact is fixed at 238.
    /// </summary>
    public double CardHeight => LibraryViewMode switch
    {
        "Compact" => 238,
        "Large" => ThumbnailFrameHeight + 124,
        _ => ThumbnailFrameHeight + 112
    };
    /// <summary>
    /// Both cell sizes add 16 to the card size; for example, a 210-wide card gets a 226-wide cell.
    /// </summary>
    public double ItemCellWidth => CardWidth + 16;
    public double ItemCellHeight => CardHeight + 16;
    public ModelItem? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Selection is pinned to whatever survived the new filter.
            if (value is null && _rebinding)
            {
                return;
            }

            // SetField raises the change only when a different instance is assigned.
            SetField(ref _selectedModel, value);
        }
    }
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    /// <summary>
    /// 40 of 40 shown gives "40 items", 1 of 1 gives "1 item", and 12 of 40 gives "12 shown · 40
    /// total".
    /// </summary>
    public string ModelCountLabel => FilteredModels.Count == _modelsByPath.Count
        ? $"{FilteredModels.Count:N0} item{(FilteredModels.Count == 1 ? "" : "s")}"
        : $"{FilteredModels.Count:N0} shown · {_modelsByPath.Count:N0} total";

    /// <summary>
    /// Restores the remembered library and quietly revalidates it against disk.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Any failure below leaves the models loaded so far in the dictionary and falls into the
        // catch block, which still marks the library as loaded.
        try
        {
            // The scanner must know which 3D formats are switched on before it
            // reads any folder below.
            var choices = await _repository.GetEnabledFileTypesAsync();
            // An empty saved list is read as "never chosen", which keeps NeedsFileTypeSetup true
            // and the full catalog enabled.
            SetEnabledFileTypes(choices.Count == 0 ? null : choices);

            // Loaded before RebuildFileTypeOptions, so the restored options include the custom
            // filters and the saved selection can be matched.
            _customFileFilters = await _repository.GetCustomFileFiltersAsync();
            OnPropertyChanged(nameof(CustomFileFilters));
            RebuildFileTypeOptions();
            var saved = await _repository.GetAllAsync();
            // Filled before the load pipeline below runs, because the pipeline uses it to drop
            // hidden paths.
            foreach (var path in await _repository.GetIgnoredPathsAsync())
            {
                _ignoredPaths.Add(path);
            }

            // Categories don't depend on any file, so read them here; the files
            // themselves are probed off the UI thread.
            foreach (var category in await _repository.GetAllCategoriesAsync())
            {
                AllCategories.Add(category);
                AssignableCategories.Add(category);
            }

            // Runs on a pool thread in this order: drop hidden paths, drop switched-off formats,
            // make paths absolute, keep the first row per path, drop files that no longer exist,
            // re-read size and write time, and sort by name. Deduplication comes after
            // normalization, so a relative row and an absolute row for the same file collapse to
            // one.
            var loadedModels = await Task.Run(() => saved
                .Where(m => !_ignoredPaths.Contains(m.FilePath))
                // Formats switched off stay out of the library but come back with
                // the next scan when they are turned on.
                .Where(m => _enabledFileTypes is null
                    || _enabledFileTypes.Contains(FileTypeCatalog.NormalizeExtension(
                        Path.GetExtension(m.FilePath))))
                .Select(NormalizeModelPath)
                .GroupBy(m => m.FilePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Where(m => File.Exists(m.FilePath))
                .Select(RefreshFileMetadataIfPresent)
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray());

            // The rows are already unique by path, so each one goes into the dictionary.
            foreach (var model in loadedModels)
            {
                AddModelCore(model);
            }

            // Set before the refresh, so IsLibraryEmpty and HasNoMatches are announced with their
            // final values.
            _isLibraryLoaded = true;
            RefreshFilteredModels();
            SelectedModel = FilteredModels.FirstOrDefault();
            StatusText = _modelsByPath.Count == 0
                ? "Open Manage library to add the folders where you keep your files."
                : $"Loaded {_modelsByPath.Count:N0} remembered model(s) from the local index.";
            // Writes the normalized paths and refreshed metadata back to the repository.
            await PersistAsync();
            // Not awaited. RevalidateLibraryAsync catches its own exceptions and reports problems
            // only through StatusText.
            _ = RevalidateLibraryAsync();
            // Only models without a current thumbnail are queued; QueueThumbnails skips the rest.
            QueueThumbnails(loadedModels);
        }
        catch (Exception ex)
        {
            // The library stays usable after a failed load: it is marked as loaded and the filter
            // properties are announced, so the view leaves its loading state.
            StatusText = "Could not load the saved model index: " + ex.Message;
            _isLibraryLoaded = true;
            NotifyFilterStateChanged();
        }
    }

    public Task<IReadOnlyList<LibraryFolder>> GetLibraryFoldersAsync()
        => _libraryFolders.GetFoldersAsync();

    public async Task<LibraryFolderAddResult> AddLibraryFolderAsync(
        string folderPath,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The folder is registered first and then scanned on its own with rebuild off, so only new
        // or changed files are read.
        var result = await _libraryFolders.AddFolderAsync(folderPath, cancellationToken);
        // A null Folder means it was not added; the service's error message is shown if there is
        // one, otherwise a generic one.
        if (result.Folder is null)
        {
            StatusText = result.Error ?? $"{folderPath} could not be added to the library.";
            return result;
        }
        await RescanLibraryFoldersAsync(
            [result.Folder.Path],
            progress,
            cancellationToken,
            rebuild: false);
        return result;
    }

    // Watch a folder but leave its files alone until the person scans it.
    public async Task<LibraryFolderAddResult> ListLibraryFolderAsync(string folderPath)
    {
        // Registers the folder but scans nothing. Any error is put in StatusText and the result is
        // still returned to the caller.
        var result = await _libraryFolders.AddFolderAsync(folderPath);
        if (result.Error is not null)
        {
            StatusText = result.Error;
        }

        return result;
    }

    // Model files shown outside any watched folder — added with "Add files".
    public async Task<IReadOnlyList<ModelItem>> GetIndividualFilesAsync()
    {
        // A model counts as an individual file when no registered library folder covers its path.
        var folders = await _repository.GetLibraryFoldersAsync();
        var folderPaths = folders.Select(folder => folder.Path).ToArray();
        return _modelsByPath.Values
            .Where(model => LibraryFolderPaths.FindCoveringFolder(folderPaths, model.FilePath) is null)
            .OrderBy(model => model.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<int> RemoveLibraryFolderAsync(string folderPath)
    {
        // The dictionary is pruned under the persistence gate, so a concurrent save cannot write
        // removed rows back.
        await _persistenceGate.WaitAsync();
        IReadOnlyList<string> removed;
        try
        {
            // The service receives a snapshot of the keys and returns the paths it removed. Only
            // those paths are taken out of memory.
            removed = await _libraryFolders.RemoveFolderAsync(folderPath, [.. _modelsByPath.Keys]);
            foreach (var path in removed)
            {
                _modelsByPath.Remove(path);
            }
        }
        finally
        {
            _persistenceGate.Release();
        }

        RefreshFilteredModels();
        StatusText = $"Removed {folderPath} from the library ({removed.Count:N0} item" +
            $"{(removed.Count == 1 ? "" : "s")}). Your files were not changed.";
        // Re-reads the folders, so the watcher stops following the removed folder.
        await RefreshWatchedFoldersAsync();
        return removed.Count;
    }

    public async Task<LibraryRescanResult> RescanLibraryFoldersAsync(
        IEnumerable<string>? folderPaths = null,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool rebuild = false)
    {
        // "Re-read all" can run for a while; tell the person it is underway rather than
        // leaving them to guess whether the click registered.
        LibraryStatus.BeginCheck();
        LibraryRescanResult applied;
        int updatedCount;
        IReadOnlyList<LibraryFolderChange> changes;
        try
        {
            // Cancellation here throws before the gate is taken, so the inner finally, which
            // releases the gate, is never reached in that case.
            await _librarySyncGate.WaitAsync(cancellationToken);
            try
            {
                StatusText = "Checking library folders for new, changed and removed files...";
                // The service receives an array snapshot of the models, so changes made to the
                // dictionary later do not affect this scan.
                var scanned = await _libraryFolders.ScanAsync(
                    folderPaths,
                    _modelsByPath.Values.ToArray(),
                    progress,
                    cancellationToken,
                    rebuild);
                (applied, updatedCount, changes) = await ApplyLibraryChangesAsync(scanned, replaceUnchanged: rebuild);
            }
            finally
            {
                _librarySyncGate.Release();
            }
        }
        finally
        {
            LibraryStatus.EndCheck();
        }

        // For 2 offline folders this appends the pluralized folder count followed by "offline and
        // left as they are."
        var offline = applied.OfflineFolders.Count == 0
            ? ""
            : $" {LibraryChangeText.Plural(applied.OfflineFolders.Count, "folder")} offline and left as they are.";
        var summary = Describe(changes);
        // A rebuild reports files read again and files removed. A normal check reports the summed
        // folder changes, and a cancelled check notes that nothing was removed.
        StatusText = rebuild
            ? (applied.WasCancelled
                ? $"Re-reading files cancelled. "
                : $"All files re-read. ") +
              $"{updatedCount:N0} file{(updatedCount == 1 ? "" : "s")} read again, " +
              $"{applied.RemovedPaths.Count:N0} removed.{offline}"
            : (applied.WasCancelled
                ? $"Library check cancelled ({summary} so far). Nothing was removed.{offline}"
                : $"Library folders checked: {summary}.{offline}");
        // Runs after every rescan, so folders that came online or went offline are watched or
        // dropped.
        await RefreshWatchedFoldersAsync();
        return applied;
    }

    /// <summary>
    /// Sums across folders; for example (2, 0, 1) and (1, 3, 0) give 3 added, 3 changed and 1
    /// removed.
    /// </summary>
    private static string Describe(IEnumerable<LibraryFolderChange> changes)
    {
        int added = 0, changed = 0, removed = 0;
        foreach (var change in changes)
        {
            added += change.Added;
            changed += change.Changed;
            removed += change.Removed;
        }

        return LibraryChangeText.Describe(added, changed, removed);
    }

    // The reaction to real disk change: pick up just the files that moved.
    public async Task<LibraryRescanResult> ApplyWatchedChangesAsync(IReadOnlyList<string> paths)
    {
        // Uses the shutdown token, so closing the app abandons a wait for the gate instead of
        // blocking on it.
        await _librarySyncGate.WaitAsync(_shutdown.Token);
        LibraryRescanResult applied;
        IReadOnlyList<LibraryFolderChange> changes;
        try
        {
            // Only the reported paths are scanned, against a snapshot of the current models.
            var scanned = await _libraryFolders.ScanPathsAsync(
                paths,
                _modelsByPath.Values.ToArray(),
                _shutdown.Token);
            (applied, _, changes) = await ApplyLibraryChangesAsync(scanned);

            // Recounts only the folders that had changes, while the scan gate is still held, so
            // the stored counts agree with the dictionary.
            if (changes.Count > 0)
            {
                await RefreshFolderItemCountsAsync(changes.Select(change => change.FolderPath));
            }
        }
        finally
        {
            _librarySyncGate.Release();
        }

        // A watcher event that changed nothing in the library leaves StatusText alone.
        if (changes.Count > 0)
        {
            StatusText = "Library updated from your folders: " + Describe(changes) + ".";
        }

        return applied;
    }

    // Keep the stored item counts of the given folders truthful.
    private async Task RefreshFolderItemCountsAsync(IEnumerable<string> folderPaths)
    {
        // For example, a folder with 3 library paths under it and a stored ItemCount of 5 is saved
        // back with 3. Folders whose count is already right are not written.
        var wanted = folderPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = await _repository.GetLibraryFoldersAsync();
        foreach (var folder in folders)
        {
            if (!wanted.Contains(folder.Path))
            {
                continue;
            }

            // Counts every key in the dictionary against each wanted folder, so the cost grows
            // with folders times models.
            var count = _modelsByPath.Keys.Count(path => LibraryFolderPaths.Covers(folder.Path, path));
            if (count != folder.ItemCount)
            {
                await _repository.SaveLibraryFolderAsync(folder with { ItemCount = count });
            }
        }

        // Re-read through the service so the status panel shows the counts just saved.
        folders = await _libraryFolders.GetFoldersAsync();
        LibraryStatus.SetFolders(folders);
    }

    private async Task ApplyWatchedChangesQuietlyAsync(IReadOnlyList<string> paths)
    {
        try
        {
            // Called from a watcher event with its task discarded, so every exception must be
            // handled here rather than left unobserved.
            await ApplyWatchedChangesAsync(paths);
        }
        catch (OperationCanceledException)
        {
            // The app is closing; the next session scans again from scratch.
        }
        catch (Exception ex)
        {
            StatusText = "Could not update the library from a folder change: " + ex.Message;
        }
    }

    private async Task RescanFolderQuietlyAsync(string folder)
    {
        try
        {
            // Only the one folder the watcher asked for is rescanned, and the shutdown token lets
            // the app close during the scan.
            await RescanLibraryFoldersAsync([folder], cancellationToken: _shutdown.Token);
        }
        catch (OperationCanceledException)
        {
            // The app is closing; the next session scans again from scratch.
        }
        catch (Exception ex)
        {
            StatusText = $"Could not check {folder}: {ex.Message}";
        }
    }

    private async Task<(LibraryRescanResult Applied, int Updated, IReadOnlyList<LibraryFolderChange> Changes)>
        ApplyLibraryChangesAsync(LibraryRescanResult scanned, bool replaceUnchanged = false)
    {
        // Collects models whose entry was added, replaced or refreshed; they are counted in the
        // result and queued for thumbnails.
        var updated = new List<ModelItem>();
        // Changes are counted per library folder as rows change.
        var folderPaths = (await _repository.GetLibraryFoldersAsync()).Select(folder => folder.Path).ToArray();
        var counts = new Dictionary<string, (int Added, int Changed, int Removed)>(
            StringComparer.OrdinalIgnoreCase);

        // Adds one row's change to the folder that covers it; a path outside every library folder
        // is not counted at all.
        void Record(string path, int added, int changed, int removed)
        {
            var folder = LibraryFolderPaths.FindCoveringFolder(folderPaths, path);
            if (folder is null)
            {
                return;
            }

            var (a, c, r) = counts.GetValueOrDefault(folder);
            counts[folder] = (a + added, c + changed, r + removed);
        }

        await _persistenceGate.WaitAsync();
        LibraryRescanResult applied;
        try
        {
            // The folder service applies the scan result first; its RemovedPaths and
            // AddedOrChanged lists drive the in-memory update below.
            applied = await _libraryFolders.ApplyAsync(scanned);
            // A removal is counted only when the path was actually in memory, so a removal of an
            // unknown path does not inflate the count.
            foreach (var path in applied.RemovedPaths)
            {
                if (_modelsByPath.Remove(path))
                {
                    Record(path, 0, 0, 1);
                }
            }

            // Every scanned entry goes back in memory and is written in one pass.
            var modified = new List<ModelItem>();
            foreach (var entry in applied.AddedOrChanged)
            {
                // Hidden files stay out even when a scan finds them again.
                if (_ignoredPaths.Contains(entry.FilePath))
                {
                    continue;
                }

                // Rebuild mode always takes the re-read content and keeps the known item's own
                // data, but counts a change only when the content really differs.
                if (replaceUnchanged && _modelsByPath.TryGetValue(entry.FilePath, out var current))
                {
                    var refreshed = current.WithRescannedContent(entry);
                    _modelsByPath[entry.FilePath] = refreshed;
                    // Moves the selection to the new instance, so the detail panel follows the
                    // refreshed item.
                    if (ReferenceEquals(SelectedModel, current))
                    {
                        SelectedModel = refreshed;
                    }

                    updated.Add(refreshed);
                    if (!current.HasSameContentAs(entry))
                    {
                        Record(entry.FilePath, 0, 1, 0);
                    }
                }
                else
                {
                    // Read before AddModelCore changes the dictionary. For example, a new path
                    // records (1, 0, 0) and a known path with different content records (0, 1, 0).
                    var wasKnown = _modelsByPath.ContainsKey(entry.FilePath);
                    if (AddModelCore(entry))
                    {
                        updated.Add(_modelsByPath[entry.FilePath]);
                        Record(entry.FilePath, wasKnown ? 0 : 1, wasKnown ? 1 : 0, 0);
                    }
                }
                // The key is always present here: it was either just inserted or replaced, or it
                // already existed with the same content.
                modified.Add(_modelsByPath[entry.FilePath]);
            }

            // Written under the gate in one batch, unchanged entries included.
            await _repository.SaveAllAsync(modified);
        }
        finally
        {
            _persistenceGate.Release();
        }

        // Skips the list rebuild when the scan changed nothing in memory.
        if (updated.Count > 0 || applied.RemovedPaths.Count > 0)
        {
            RefreshFilteredModels();
            // Picks the first visible item only when nothing is selected.
            SelectedModel ??= FilteredModels.FirstOrDefault();
        }

        // Called even with an empty list, which still starts the worker tasks on the first call.
        QueueThumbnails(updated);

        // One entry per folder that had a counted change, sorted by path without regard to case.
        var changes = counts
            .Select(entry => new LibraryFolderChange(
                entry.Key, entry.Value.Added, entry.Value.Changed, entry.Value.Removed))
            .OrderBy(change => change.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (changes.Length > 0)
        {
            // The status panel and the LibraryFoldersChanged subscribers hear only about folders
            // with at least one counted change.
            LibraryStatus.Record(changes);
            LibraryFoldersChanged?.Invoke(this, new LibraryFoldersChangedEventArgs(changes));
        }

        return (applied, updated.Count, changes);
    }

    public async Task RefreshWatchedFoldersAsync()
    {
        await _watcherRefreshGate.WaitAsync();
        try
        {
            var folders = await _libraryFolders.GetFoldersAsync();
            LibraryStatus.SetFolders(folders);
            // Offline folders are not watched; they come back the next time this runs after a scan
            // finds them online.
            var online = folders.Where(folder => folder.IsOnline)
                .Select(folder => folder.Path)
                .ToArray();
            // Watcher setup runs on a pool thread. A failure is swallowed by the catch blocks
            // below, and manual scans still work without it.
            await Task.Run(() => _folderWatcher.SetFolders(online));
        }
        catch (ObjectDisposedException)
        {
            // Window closed while the folder membership was changing.
        }
        catch (Exception)
        {
            // The startup/manual scan remains available if the OS rejects a watch.
        }
        finally
        {
            _watcherRefreshGate.Release();
        }
    }

    // Suggests library folders from the remembered files, checked on a background
    // thread; a library that already has folders gets none.
    public async Task<IReadOnlyList<LibraryFolderSuggestion>> SuggestLibraryFoldersAsync()
    {
        // Suggestions are offered only when no library folder exists yet.
        if ((await _repository.GetLibraryFoldersAsync()).Count > 0)
        {
            return [];
        }

        var saved = await _repository.GetAllAsync();
        var paths = saved.Select(model => model.FilePath)
            .Where(path => !_ignoredPaths.Contains(path))
            .ToArray();
        if (paths.Length == 0)
        {
            return [];
        }

        // Never offer the profile itself, the folder above it or OneDrive; the
        // person can still add any of them deliberately.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // OfType drops the nulls: GetDirectoryName returns null for a root path, and the OneDrive
        // variable may be unset.
        var tooBroad = new[] { profile, Path.GetDirectoryName(profile),
            Environment.GetEnvironmentVariable("OneDrive") }.OfType<string>();
        // Suggestions whose folder no longer exists are filtered out on the pool thread.
        return await Task.Run(() => LibraryFolderSuggestions.Suggest(paths, tooBroad)
            .Where(suggestion => Directory.Exists(suggestion.Path)).ToArray());
    }

    public async Task<IReadOnlyList<string>> ListLibraryFoldersAsync(IEnumerable<string> folderPaths)
    {
        var errors = new List<string>();
        foreach (var folderPath in folderPaths)
        {
            // Folders are added one at a time, and one failure does not stop the rest; every error
            // message is collected.
            var result = await _libraryFolders.AddFolderAsync(folderPath);
            if (result.Error is not null)
            {
                errors.Add(result.Error);
            }
        }

        return errors;
    }

    public async Task<int> AddFilesAsync(IEnumerable<string> filePaths)
    {
        // Duplicates are removed first, ignoring case, so a file dropped twice is read once.
        var candidates = filePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Runs on a pool thread: disabled types are skipped, and paths the scanner cannot read
        // come back null and are dropped by OfType.
        var items = await Task.Run(() => candidates
            .Where(_scanner.IsEnabledFile)
            .Select(path => _scanner.TryCreateItem(path))
            .OfType<ModelItem>()
            .ToArray());
        // ToArray runs AddModelCore exactly once per item. Only new or changed files count, so
        // re-adding an unchanged file gives 0.
        var added = items.Where(AddModelCore).ToArray();
        RefreshFilteredModels();
        SelectedModel ??= FilteredModels.FirstOrDefault();
        StatusText = $"Added {added.Length:N0} new or changed file{(added.Length == 1 ? "" : "s")} to the library.";
        foreach (var model in added)
        {
            // Adding a hidden file explicitly takes it off the hidden list, in memory and in the
            // repository.
            if (_ignoredPaths.Remove(model.FilePath))
            {
                await _repository.UnignorePathAsync(model.FilePath);
            }
        }

        // Saves the whole library, because AddModelCore changed the dictionary outside the
        // persistence gate.
        await PersistAsync();
        QueueThumbnails(added);
        return added.Length;
    }

    /// <summary>
    /// Returns true when the path is new or its content changed, and false for an identical rescan,
    /// which leaves the stored instance and its favorite and category data untouched.
    /// </summary>
    private bool AddModelCore(ModelItem model)
    {
        if (!_modelsByPath.TryGetValue(model.FilePath, out var existing))
        {
            _modelsByPath[model.FilePath] = model;
            return true;
        }

        // An unchanged file is left untouched; a changed one takes the rescanned
        // content.
        if (existing.HasSameContentAs(model))
        {
            return false;
        }

        var updated = existing.WithRescannedContent(model);
        _modelsByPath[model.FilePath] = updated;
        // When the replaced instance was selected, the selection moves to the new one.
        if (ReferenceEquals(SelectedModel, existing))
        {
            SelectedModel = updated;
        }
        return true;
    }

    public async Task PersistAsync(CancellationToken cancellationToken = default)
    {
        await _persistenceGate.WaitAsync(cancellationToken);
        try
        {
            // Checked inside the gate, so a save that was queued behind a reset does nothing.
            if (_resetting)
            {
                return;
            }

            // Stamped before the write, so SaveWhenDueAsync spaces saves from the attempt even
            // when the write fails.
            _lastSaveUtc = DateTime.UtcNow;
            await _repository.SaveAllAsync(_modelsByPath.Values.ToArray(), cancellationToken);
        }
        finally
        {
            _persistenceGate.Release();
        }
    }

    public async Task ResetLibraryAsync()
    {
        // Set before waiting on the gate, so RequestSave stops scheduling saves at once.
        _resetting = true;
        await _persistenceGate.WaitAsync();
        try
        {
            await _repository.ClearLibraryAsync();
            // The generation is bumped before the old token is cancelled, so a worker that wakes
            // from the cancellation already sees its job as stale.
            Interlocked.Increment(ref _libraryGeneration);
            // The exchange hands back the source the workers were using; cancelling it stops
            // in-flight thumbnail generation, while later jobs read the new token.
            var previous = Interlocked.Exchange(ref _thumbnailGenerationCancellation, new CancellationTokenSource());
            previous.Cancel();
            _modelsByPath.Clear();
            _ignoredPaths.Clear();
            AllCategories.Clear();
            // The sentinels go back to index 0, which the category helpers rely on.
            AllCategories.Add(AllCategoriesSentinel);
            AssignableCategories.Clear();
            AssignableCategories.Add(NoCategorySentinel);
            SelectedModel = null;
            SetSelectedProperties([]);
            // Clears every filter and saves the folder filter; its own refresh runs before
            // _isLibraryLoaded is set, hence the second refresh below.
            ShowAllFiles();
            _isLibraryLoaded = true;
            RefreshFilteredModels();
            StatusText = "Library reset. Your files on this computer were not changed.";
        }
        finally
        {
            // Cleared in finally, so a failed repository clear does not leave saves disabled for
            // good.
            _resetting = false;
            _persistenceGate.Release();
        }

        // Re-reads the library folders after the clear, so the watcher follows only what remains
        // registered.
        await RefreshWatchedFoldersAsync();

        // Only StlThumbnailService exposes a cache to clear. An injected service's cache is left
        // as it is.
        if (_thumbnailService is StlThumbnailService stlThumbnails)
        {
            try
            {
                await Task.Run(stlThumbnails.ClearGeneratedCache);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The library is already cleared; a locked stale cache is harmless.
            }
        }
    }

    public void RequestSave()
    {
        if (_resetting)
        {
            return;
        }

        // Exchange returns the old flag. A 1 means a save is already scheduled and will include
        // this change, so ten calls within the interval lead to one write.
        if (Interlocked.Exchange(ref _savePending, 1) == 1)
        {
            return;
        }

        _ = SaveWhenDueAsync();
    }

    private async Task SaveWhenDueAsync()
    {
        try
        {
            // For example, if the last save was 2 seconds ago this waits the remaining 3 seconds;
            // if it was more than 5 seconds ago it saves at once.
            var elapsed = DateTime.UtcNow - _lastSaveUtc;
            if (elapsed < MinimumSaveInterval)
            {
                await Task.Delay(MinimumSaveInterval - elapsed);
            }

            // Cleared before the save, so a request arriving during the write schedules another
            // save instead of being lost.
            Interlocked.Exchange(ref _savePending, 0);
            await PersistAsync();
        }
        catch (Exception)
        {
            // Cleared on failure, so later requests can schedule a new save.
            Interlocked.Exchange(ref _savePending, 0);
        }
    }

    public async Task SetFavoriteAsync(ModelItem model, bool isFavorite)
    {
        if (model.IsFavorite == isFavorite)
        {
            return;
        }

        // Set before the save, so the view reflects the new value even when the write is skipped.
        model.IsFavorite = isFavorite;

        await _persistenceGate.WaitAsync();
        try
        {
            // Written only if this exact instance is still the one in the library. A model
            // replaced by a rescan or removed meanwhile is not written back.
            if (!_resetting
                && _modelsByPath.TryGetValue(model.FilePath, out var current)
                && ReferenceEquals(current, model))
            {
                await _repository.SaveAllAsync([model]);
            }
        }
        finally
        {
            _persistenceGate.Release();
        }

        // Only the favorites filter depends on this flag, so the list is rebuilt just in that
        // case.
        if (FavoritesOnly)
        {
            RefreshFilteredModels();
        }
    }

    public void SetSelectedProperties(IEnumerable<ModelProperty> properties)
    {
        // Cleared and refilled in place, so bindings keep the same collection instance.
        SelectedProperties.Clear();
        foreach (var property in properties)
        {
            SelectedProperties.Add(property);
        }
    }

    public async Task AddCategoryAsync(ModelItem model, string categoryName)
    {
        var trimmed = categoryName?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return;
        }

        // A name the model already has, ignoring case, is a no-op: "Props" and "props" count as
        // the same.
        if (model.Categories.Any(c => c.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The category is resolved or created in the repository before anything changes in memory,
        // so a failure leaves memory as it was.
        var category = await _repository.GetOrCreateCategoryAsync(trimmed);
        InsertCategoryIfMissing(category);
        await _repository.AddCategoryToModelAsync(model.FilePath, category.Id);
        model.Categories.Add(category);
        RefreshFilteredModels();
    }

    public async Task RemoveCategoryAsync(ModelItem model, Category category)
    {
        // The repository link is removed first; the in-memory entry is then found by Id, not by
        // instance.
        await _repository.RemoveCategoryFromModelAsync(model.FilePath, category.Id);
        var existing = model.Categories.FirstOrDefault(c => c.Id == category.Id);
        if (existing is not null)
        {
            model.Categories.Remove(existing);
        }

        RefreshFilteredModels();
    }

    public async Task SetModelCategoryAsync(ModelItem model, Category? category)
    {
        // Null and either sentinel both mean "no category", because the sentinels carry
        // Guid.Empty.
        var target = category is null || category.Id == Guid.Empty ? null : category;
        // The two early returns skip work when the model already holds exactly the target or
        // already holds nothing.
        if (model.Categories.Count == 1 && target?.Id == model.Categories[0].Id)
        {
            return;
        }

        if (model.Categories.Count == 0 && target is null)
        {
            return;
        }

        // Iterates a copy, because RemoveCategoryAsync changes model.Categories. For example, a
        // model with A and B set to A loses both and then gets A back by name.
        foreach (var existing in model.Categories.ToArray())
        {
            await RemoveCategoryAsync(model, existing);
        }

        if (target is not null)
        {
            await AddCategoryAsync(model, target.Name);
        }
    }

    public async Task<Category> CreateCategoryAsync(string categoryName)
    {
        var trimmed = categoryName?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Empty or whitespace-only names throw here; AddCategoryAsync returns silently for
            // them instead.
            throw new ArgumentException("Category name cannot be empty.", nameof(categoryName));
        }
        var category = await _repository.GetOrCreateCategoryAsync(trimmed);
        InsertCategoryIfMissing(category);
        return category;
    }

    public async Task RenameCategoryAsync(Category category, string newName)
    {
        var trimmed = newName?.Trim();
        // The equality check is case-sensitive, so renaming "box" to "Box" still goes through.
        if (string.IsNullOrEmpty(trimmed) || trimmed == category.Name)
        {
            return;
        }

        await _repository.RenameCategoryAsync(category.Id, trimmed);
        var renamed = category with { Name = trimmed };
        // Each list drops and re-inserts the renamed category, so alphabetical order holds after
        // the rename.
        ReplaceCategoryIfPresent(AllCategories, category.Id, renamed);
        ReplaceCategoryIfPresent(AssignableCategories, category.Id, renamed);

        foreach (var model in _modelsByPath.Values)
        {
            var index = IndexOfCategory(model.Categories, category.Id);
            if (index >= 0)
            {
                // Replaced by index in each model's list, because the category record is replaced
                // with a new instance.
                model.Categories[index] = renamed;
            }
        }

        if (CategoryFilter.Id == category.Id)
        {
            // Assigned to the field directly and announced by hand, so the refresh below runs
            // once.
            _categoryFilter = renamed;
            OnPropertyChanged(nameof(CategoryFilter));
        }

        RefreshFilteredModels();
    }

    public async Task DeleteCategoryAsync(Category category)
    {
        await _repository.DeleteCategoryAsync(category.Id);
        RemoveCategoryIfPresent(AllCategories, category.Id);
        RemoveCategoryIfPresent(AssignableCategories, category.Id);

        foreach (var model in _modelsByPath.Values)
        {
            var existing = model.Categories.FirstOrDefault(c => c.Id == category.Id);
            if (existing is not null)
            {
                model.Categories.Remove(existing);
            }
        }

        if (CategoryFilter.Id == category.Id)
        {
            // Deleting the filtered category falls back to showing all categories.
            _categoryFilter = AllCategoriesSentinel;
            OnPropertyChanged(nameof(CategoryFilter));
        }

        RefreshFilteredModels();
    }

    private static int IndexOfCategory(IList<Category> categories, Guid categoryId)
    {
        // A linear search by Id; -1 means absent.
        for (var i = 0; i < categories.Count; i++)
        {
            if (categories[i].Id == categoryId)
            {
                return i;
            }
        }
        return -1;
    }

    private void InsertCategoryIfMissing(Category category)
    {
        // Checked for each list separately, so a category missing from only one of them is still
        // added there.
        if (IndexOfCategory(AllCategories, category.Id) < 0)
        {
            InsertCategorySorted(AllCategories, category);
        }
        if (IndexOfCategory(AssignableCategories, category.Id) < 0)
        {
            InsertCategorySorted(AssignableCategories, category);
        }
    }

    private static void InsertCategorySorted(ObservableCollection<Category> collection, Category category)
    {
        // Index 0 is the sentinel; keep real categories sorted after it.
        var insertAt = 1;
        // With [sentinel, "Animals", "Tools"], inserting "Props" passes "Animals" and stops before
        // "Tools", landing at index 2.
        while (insertAt < collection.Count
            && string.Compare(collection[insertAt].Name, category.Name, StringComparison.OrdinalIgnoreCase) < 0)
        {
            insertAt++;
        }
        collection.Insert(insertAt, category);
    }

    private static void ReplaceCategoryIfPresent(ObservableCollection<Category> collection, Guid categoryId, Category replacement)
    {
        var index = IndexOfCategory(collection, categoryId);
        // Index 0 holds the sentinel and -1 means absent, so neither is replaced.
        if (index <= 0)
        {
            return;
        }
        collection.RemoveAt(index);
        InsertCategorySorted(collection, replacement);
    }

    private static void RemoveCategoryIfPresent(ObservableCollection<Category> collection, Guid categoryId)
    {
        var index = IndexOfCategory(collection, categoryId);
        // Index 0 holds the sentinel, so it is never removed.
        if (index > 0)
        {
            collection.RemoveAt(index);
        }
    }

    public async Task RemoveSelectedModelAsync()
    {
        var model = SelectedModel;
        if (model is null)
        {
            return;
        }

        // Hides rather than deletes: the path joins the hidden list and the file on disk is
        // untouched.
        _ignoredPaths.Add(model.FilePath);
        _modelsByPath.Remove(model.FilePath);
        // Refreshed before the awaits, so the item leaves the view at once.
        RefreshFilteredModels();
        await _repository.IgnorePathAsync(model.FilePath);
        await PersistAsync();
        StatusText = $"Hid {model.Name} from the library. Restore it from Manage library > Hidden items.";
    }

    public async Task<int> RemoveModelsAsync(IReadOnlyCollection<string> filePaths)
    {
        var removed = new List<ModelItem>();
        foreach (var path in filePaths)
        {
            // Paths not in the library are skipped, so they are neither hidden nor counted.
            if (_modelsByPath.TryGetValue(path, out var model))
            {
                _ignoredPaths.Add(path);
                _modelsByPath.Remove(path);
                removed.Add(model);
            }
        }

        // Nothing matched, so neither the repository nor StatusText changes.
        if (removed.Count == 0)
        {
            return 0;
        }

        RefreshFilteredModels();
        foreach (var model in removed)
        {
            await _repository.IgnorePathAsync(model.FilePath);
        }

        await PersistAsync();
        StatusText = removed.Count == 1
            ? $"Hid {removed[0].Name} from the library. Restore it from Manage library > Hidden items."
            : $"Hid {removed.Count:N0} items from the library. Restore them from Manage library > Hidden items.";
        return removed.Count;
    }

    /// <summary>
    /// A sorted copy, so callers cannot change the hidden set through it.
    /// </summary>
    public IReadOnlyList<string> HiddenPaths =>
        _ignoredPaths.Order(StringComparer.OrdinalIgnoreCase).ToArray();

    // Bring hidden items back: read them off disk again and add each that still
    // exists. Their saved rows were kept when they were hidden, so unchanged
    // files return just as they were.
    public async Task<int> RestoreHiddenItemsAsync(IReadOnlyCollection<string> filePaths)
    {
        // Only paths that are actually hidden go on; the set's comparer ignores case, and Distinct
        // removes repeats.
        var paths = filePaths.Where(_ignoredPaths.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
        {
            return 0;
        }

        // Files of a type that is switched off are skipped by the scan below;
        // count them so the status can say why they did not come back.
        var turnedOff = paths.Count(path => ModelFileScanner.IsSupportedFile(path, includeMedia: true)
            && !_scanner.IsEnabledFile(path));

        // Every requested path leaves the hidden list, including files that no longer exist; the
        // status text reports those.
        foreach (var path in paths)
        {
            await _repository.UnignorePathAsync(path);
            _ignoredPaths.Remove(path);
        }

        var wanted = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var saved = new Dictionary<string, ModelItem>(StringComparer.OrdinalIgnoreCase);
        // Saved rows are collected for the requested paths, so a restored file can keep its
        // favorite flag, categories and other saved data.
        foreach (var model in await _repository.GetAllAsync())
        {
            if (wanted.Contains(model.FilePath))
            {
                saved[model.FilePath] = model;
            }
        }

        var restored = await Task.Run(() => paths
            .Select(path =>
            {
                // The callback reports whether the file on disk has the same size and write time
                // as its saved row.
                var model = _scanner.TryCreateItem(path, info =>
                    saved.TryGetValue(info.FullName, out var known)
                    && known.FileSizeBytes == info.Length
                    && known.ModifiedUtc == info.LastWriteTimeUtc);
                if (model is null)
                {
                    return null;
                }

                // With no saved row, the freshly read item comes back as new.
                if (!saved.TryGetValue(path, out var prior))
                {
                    return model;
                }

                // A file that changed while hidden comes back with its new content.
                return prior.HasSameContentAs(model) ? prior : prior.WithRescannedContent(model);
            })
            .OfType<ModelItem>()
            .ToArray());

        var added = new List<ModelItem>();
        // The items are merged and saved under the gate, and only newly added or changed items are
        // written.
        await _persistenceGate.WaitAsync();
        try
        {
            foreach (var model in restored)
            {
                if (AddModelCore(model))
                {
                    added.Add(_modelsByPath[model.FilePath]);
                }
            }

            await _repository.SaveAllAsync(added);
        }
        finally
        {
            _persistenceGate.Release();
        }

        RefreshFilteredModels();
        SelectedModel ??= FilteredModels.FirstOrDefault();
        // For example, with 5 requested paths, 3 restored and 1 of a switched-off type, 1 is
        // reported as not found.
        var missing = paths.Length - added.Count - turnedOff;
        StatusText = $"Restored {added.Count:N0} item{(added.Count == 1 ? "" : "s")} to the library."
            + (turnedOff > 0
                ? $" {turnedOff:N0} {(turnedOff == 1 ? "is a file type that is" : "are file types that are")}" +
                  $" turned off; turn {(turnedOff == 1 ? "it" : "them")} on in Manage library > File types."
                : "")
            + (missing > 0 ? $" {missing:N0} could not be found and {(missing == 1 ? "was" : "were")} taken off the hidden list." : "");
        QueueThumbnails(added);
        return added.Count;
    }

    public async Task RecordSlicerSendAsync(IReadOnlyCollection<string> filePaths)
    {
        if (filePaths.Count == 0)
        {
            return;
        }

        // One timestamp is shared by every file in the batch.
        var sentUtc = DateTime.UtcNow;
        var updated = false;
        foreach (var path in filePaths)
        {
            if (_modelsByPath.TryGetValue(path, out var model))
            {
                model.SentToSlicerCount++;
                model.LastSentToSlicerUtc = sentUtc;
                updated = true;
            }
        }

        // Only the Slice Date sort depends on these values, so the list is rebuilt just then.
        if (updated && SortOption == "Slice Date")
        {
            RefreshFilteredModels();
        }

        // The repository receives every path given, including ones not loaded in memory.
        await _repository.RecordSlicerSendAsync(filePaths, sentUtc);
    }

    public Task<IReadOnlyList<ModelPrintSetup>> GetPrintSetupsAsync() => _repository.GetPrintSetupsAsync();

    public Task SavePrintSetupAsync(ModelPrintSetup setup) => _repository.SavePrintSetupAsync(setup);

    private async Task RevalidateLibraryAsync()
    {
        try
        {
            // A snapshot taken on the calling thread; the checks below run on a pool thread
            // against it.
            var candidates = _modelsByPath.Values.ToArray();
            // Only files that exist and are neither 2D nor video are validated; a missing file is
            // not counted as invalid.
            var invalid = await Task.Run(() => candidates
                .Where(m => !TwoDimensionalFileScanner.IsSupportedFormat(m.Format)
                    && !VideoFileScanner.IsSupportedFormat(m.Format)
                    && File.Exists(m.FilePath)
                    && !_scanner.IsValidModel(m.FilePath))
                .Select(m => m.FilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
            if (invalid.Count == 0)
            {
                return;
            }

            // Keep the remembered item intact. Replacing an edited mesh can
            // leave a half-written transfer temporarily unreadable; deletion is
            // reserved for the explicit Hide action.
            await OnUiThreadAsync(() =>
            {
                // Only the status changes; the entries stay in the library.
                StatusText = $"{invalid.Count:N0} remembered model(s) need attention; entries were retained in the library.";
            });
        }
        catch (Exception)
        {
            // Startup must not become unusable because one remembered file changed.
        }
    }

    public void QueueThumbnails(IEnumerable<ModelItem> models)
    {
        // Workers start here on the first call, even when the list is empty.
        EnsureThumbnailWorkers();
        foreach (var model in models)
        {
            // PDF, SVG and WebP files are not queued for a generated thumbnail.
            var ready = model.Format.ToUpperInvariant() is "PDF" or "SVG" or "WEBP";
            if (ready)
            {
                continue;
            }

            // A file is queued when it has no thumbnail or its thumbnail is out of date for its
            // format. It is stamped with the current generation so that a reset makes the job
            // stale.
            if (string.IsNullOrWhiteSpace(model.ThumbnailPath) || !StlThumbnailService.IsCurrent(model.Format, model.ThumbnailPath))
            {
                model.IsThumbnailPending = true;
                // On an unbounded channel TryWrite fails only once the writer is completed, which
                // Shutdown does; after that the item stays marked pending.
                _thumbnailQueue.Writer.TryWrite((model, Volatile.Read(ref _libraryGeneration)));
            }
        }
    }

    private void EnsureThumbnailWorkers()
    {
        // ??= starts the worker set once; every later call reuses it.
        _thumbnailWorkers ??= Enumerable.Range(0, ThumbnailConcurrency)
            .Select(_ => Task.Run(ProcessThumbnailQueueAsync))
            .ToArray();
    }

    private async Task ProcessThumbnailQueueAsync()
    {
        try
        {
            // Each worker reads from the same channel until the shutdown token is cancelled or the
            // writer is completed.
            await foreach (var (model, generation) in _thumbnailQueue.Reader.ReadAllAsync(_shutdown.Token))
            {
                try
                {
                    // Jobs queued before a reset are skipped here without doing any work.
                    if (generation != Volatile.Read(ref _libraryGeneration))
                    {
                        continue;
                    }

                    // A job queued twice, or already served by another worker, is skipped once a
                    // current thumbnail file exists.
                    if (!string.IsNullOrWhiteSpace(model.ThumbnailPath)
                        && File.Exists(model.ThumbnailPath)
                        && StlThumbnailService.IsCurrent(model.Format, model.ThumbnailPath))
                    {
                        continue;
                    }

                    // The token is read at this moment, so a reset that happens while the job
                    // waited in the queue already applies to it.
                    var path = await _thumbnailService.GenerateAsync(
                        model.FilePath,
                        _thumbnailGenerationCancellation.Token);
                    // The generation is checked again, because a reset can happen while the
                    // thumbnail is being generated.
                    if (path is null || generation != Volatile.Read(ref _libraryGeneration))
                    {
                        continue;
                    }

                    // Assigned on the UI thread and checked once more there, so a reset that
                    // happens during the dispatch still wins.
                    await OnUiThreadAsync(() =>
                    {
                        if (generation == Volatile.Read(ref _libraryGeneration))
                        {
                            model.ThumbnailPath = path;
                        }
                    });
                    if (generation == Volatile.Read(ref _libraryGeneration))
                    {
                        // On the UI thread, so the save's snapshot of the library is not taken
                        // while the UI thread changes it.
                        await OnUiThreadAsync(RequestSave);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Shutdown ends this worker; a cancellation caused by a reset only skips the
                    // current job.
                    if (_shutdown.IsCancellationRequested)
                    {
                        return;
                    }

                    // A library reset invalidates this generation.
                }
                catch
                {
                    // One unsupported file must not stop the background queue.
                }
                finally
                {
                    // Runs for every job, skipped ones included, so no item stays marked pending.
                    // The task is not awaited.
                    _ = OnUiThreadAsync(() => model.IsThumbnailPending = false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Application shutdown cancels the queue wait.
        }
    }

    public void Shutdown()
    {
        try
        {
            // Cancels the token the workers wait on, so each ReadAllAsync loop ends.
            _shutdown.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Shutdown is defensive and may run more than once.
        }
        _folderWatcher.Dispose();
        // Stops thumbnail generation that is in progress, and completing the writer makes later
        // QueueThumbnails writes fail quietly.
        _thumbnailGenerationCancellation.Cancel();
        _thumbnailQueue.Writer.TryComplete();
    }

    private Task OnUiThreadAsync(Action action)
    {
        // Runs inline when there is no dispatcher or when already on its thread; otherwise the
        // action is queued at Background priority and its task returned.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return _dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task;
    }

    private void RefreshFilteredModels()
    {
        // Filters run in this order: search, file type, category, favorites, folder. Each only
        // narrows the set, so the order does not change the result.
        IEnumerable<ModelItem> filtered = _modelsByPath.Values;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search matches name, path, format or any category name, ignoring case; for
            // example "stl" matches every STL file through its format.
            filtered = filtered.Where(m =>
                m.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                m.FilePath.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                m.Format.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                m.Categories.Any(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)));
        }
        if (!FileTypeFilter.IsAllFiles)
        {
            var typeFilter = FileTypeFilter;
            filtered = filtered.Where(m => typeFilter.Matches(m.Format));
        }
        if (CategoryFilter.Id != Guid.Empty)
        {
            var filterId = CategoryFilter.Id;
            filtered = filtered.Where(m => m.Categories.Any(c => c.Id == filterId));
        }
        if (FavoritesOnly)
        {
            filtered = filtered.Where(m => m.IsFavorite);
        }
        if (_folderFilter.HasSelection)
        {
            filtered = filtered.Where(m => _folderFilter.IncludesModel(m.FilePath));
        }

        // Name and any unknown option sort by name. File Type breaks ties by name ascending in
        // both directions.
        filtered = (SortOption, SortDescending) switch
        {
            ("Date Modified", false) => filtered.OrderBy(m => m.ModifiedUtc),
            ("Date Modified", true) => filtered.OrderByDescending(m => m.ModifiedUtc),
            ("Date Added", false) => filtered.OrderBy(m => m.DateAddedUtc),
            ("Date Added", true) => filtered.OrderByDescending(m => m.DateAddedUtc),
            ("File Size", false) => filtered.OrderBy(m => m.FileSizeBytes),
            ("File Size", true) => filtered.OrderByDescending(m => m.FileSizeBytes),
            ("File Type", false) => filtered.OrderBy(m => m.Format, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
            ("File Type", true) => filtered.OrderByDescending(m => m.Format, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
            ("Slice Date", false) => filtered.OrderBy(m => m.LastSentToSlicerUtc),
            ("Slice Date", true) => filtered.OrderByDescending(m => m.LastSentToSlicerUtc),
            (_, true) => filtered.OrderByDescending(m => m.Name, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
        };

        var current = SelectedModel;
        // The flag covers only the assignment, so a null pushed back by the bound list during the
        // swap is ignored.
        _rebinding = true;
        try
        {
            FilteredModels = filtered.ToArray();
        }
        finally
        {
            _rebinding = false;
        }

        NotifyFilterStateChanged();

        // If the old selection survives, it is restored through the field and one notification
        // instead of the setter. If it was filtered out, the selection is cleared.
        if (current is not null && FilteredModels.Contains(current))
        {
            // Keep the detail panel pinned without reloading its 3D viewer.
            _selectedModel = current;
            OnPropertyChanged(nameof(SelectedModel));
        }
        else if (current is not null)
        {
            SelectedModel = null;
        }
    }

    private void NotifyFilterStateChanged()
    {
        // Every derived filter property is announced at once, because each one reads several
        // inputs.
        OnPropertyChanged(nameof(IsFolderFilterActive));
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(ClearFiltersLabel));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(HasNoMatches));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing and return false; the setters use that result to skip a
        // refresh.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private static ModelItem NormalizeModelPath(ModelItem model)
    {
        // A relative path resolves against the process's current directory. A path that differs
        // only in case returns the same instance unchanged.
        var path = Path.GetFullPath(model.FilePath);
        if (path.Equals(model.FilePath, StringComparison.OrdinalIgnoreCase)) return model;
        var normalized = new ModelItem
        {
            Id = model.Id,
            Name = model.Name,
            FilePath = path,
            Format = model.Format,
            FileSizeBytes = model.FileSizeBytes,
            ModifiedUtc = model.ModifiedUtc,
            DateAddedUtc = model.DateAddedUtc,
            ThumbnailPath = model.ThumbnailPath,
            WidthMm = model.WidthMm,
            DepthMm = model.DepthMm,
            HeightMm = model.HeightMm,
            TriangleCount = model.TriangleCount,
            IsFavorite = model.IsFavorite,
            SentToSlicerCount = model.SentToSlicerCount,
            LastSentToSlicerUtc = model.LastSentToSlicerUtc
        };
        // Categories are copied item by item, because the collection is created by the new
        // ModelItem.
        foreach (var category in model.Categories) normalized.Categories.Add(category);
        return normalized;
    }

    private static ModelItem RefreshFileMetadata(ModelItem model)
    {
        // The name and format are re-read from the file: "Cube.stl" gives name "Cube" and format
        // "STL".
        var file = new FileInfo(model.FilePath);
        var modifiedUtc = file.LastWriteTimeUtc;
        // A different write time or size means the measurements and thumbnail are stale.
        var isChanged = model.ModifiedUtc != modifiedUtc || model.FileSizeBytes != file.Length;
        var refreshed = new ModelItem
        {
            Id = model.Id,
            Name = Path.GetFileNameWithoutExtension(file.Name),
            FilePath = file.FullName,
            Format = file.Extension.TrimStart('.').ToUpperInvariant(),
            FileSizeBytes = file.Length,
            ModifiedUtc = modifiedUtc,
            DateAddedUtc = model.DateAddedUtc,
            ThumbnailPath = isChanged ? null : model.ThumbnailPath,
            WidthMm = isChanged ? null : model.WidthMm,
            DepthMm = isChanged ? null : model.DepthMm,
            HeightMm = isChanged ? null : model.HeightMm,
            TriangleCount = isChanged ? null : model.TriangleCount,
            IsFavorite = model.IsFavorite,
            SentToSlicerCount = model.SentToSlicerCount,
            LastSentToSlicerUtc = model.LastSentToSlicerUtc
        };
        foreach (var category in model.Categories) refreshed.Categories.Add(category);
        return refreshed;
    }

    private static ModelItem RefreshFileMetadataIfPresent(ModelItem model)
    {
        try
        {
            // Missing files, and files that throw IOException or UnauthorizedAccessException, keep
            // their saved row as it is; any other exception propagates to InitializeAsync.
            return File.Exists(model.FilePath) ? RefreshFileMetadata(model) : model;
        }
        catch (IOException)
        {
            return model;
        }
        catch (UnauthorizedAccessException)
        {
            return model;
        }
    }
}
