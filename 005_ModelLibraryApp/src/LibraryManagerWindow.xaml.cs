/*
 * A window for managing the library: its folders, individually added files, hidden items, enabled
 * file types, custom file filters and maintenance actions such as rebuild and reset. RefreshAsync
 * reloads the folder, file and hidden lists from the view model. UpdateState then derives every
 * button's enabled state from two things: the window's own _busy flag and the host's report of
 * whether a library scan is running. Most actions go through RunBusyAsync, which marks the window
 * busy, runs the work, reports failures in the status text and then reloads the lists. A
 * pending-folders card offers folders for adding; they are either dropped onto the window when it
 * opens or suggested when the library has no folders. Host scan events and view-model folder
 * events trigger reloads when no other work is running.
 */
using System.Collections;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.IO;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;
using ModelLibrary.Indexing.Library;
using ModelLibrary.App.Controls;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.App.Security;
using ModelLibrary.App.ViewModels;
using System.Globalization;
using Microsoft.Win32;

namespace ModelLibrary.App;

public partial class LibraryManagerWindow : Window
{
    /// <summary>
    /// Supplies the library data and saved settings; error messages from this window are also
    /// written to its StatusText.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Runs rescans, file adds and resets, and reports through IsLibraryScanRunning whether a scan
    /// is in progress, which disables most actions.
    /// </summary>
    private readonly ILibraryManagerHost _host;
    /// <summary>
    /// Folders shown in the pending card, waiting for the person to add or dismiss them;
    /// _pendingAreSuggestions tells whether they came from a drop or from a suggestion.
    /// </summary>
    private readonly List<PendingFolder> _pendingFolders = [];
    /// <summary>
    /// Working copy of the file type selection; it is compared with the saved EnabledFileTypes to
    /// tell whether there are unsaved changes.
    /// </summary>
    private readonly FileTypePickerViewModel _typesPicker = new();
    /// <summary>
    /// Kept in the same order as the SectionList entries, so entry i shows panel i.
    /// </summary>
    private readonly FrameworkElement[] _panels;
    /// <summary>
    /// Cached by RefreshAsync so UpdateState can enable rescan and rebuild without querying the
    /// library again.
    /// </summary>
    private int _folderCount;
    /// <summary>
    /// True while RunBusyAsync or SaveCustomFiltersAsync is awaiting its work; it disables the
    /// action buttons and holds back view-model-driven reloads.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When true, the pending list holds suggestions rather than dropped folders. This changes the
    /// card's wording, makes a dismissal stick, and lets the list be cleared once the library has
    /// folders.
    /// </summary>
    private bool _pendingAreSuggestions;
    /// <summary>
    /// Set when suggestions are dismissed, so RefreshSuggestionsAsync stops offering them for the
    /// rest of this window's life.
    /// </summary>
    private bool _suggestionsDismissed;

    internal LibraryManagerWindow(
        MainViewModel viewModel,
        ILibraryManagerHost host,
        IReadOnlyList<string>? droppedFolders = null)
    {
        // Must run first, because the named elements used below only exist after the XAML is
        // loaded.
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _viewModel = viewModel;
        _host = host;
        DataContext = viewModel;
        _panels = [FoldersPanel, IndividualPanel, HiddenPanel, TypesPanel, MaintenancePanel];
        TypesPicker.Model = _typesPicker;
        // Starts the picker from the saved types, so TypesChanged is false until the person edits
        // it.
        _typesPicker.Select(viewModel.EnabledFileTypes);
        // Every picker edit re-evaluates the save and undo buttons and the types hint.
        _typesPicker.SelectionChanged += (_, _) => UpdateState();
        // Dropped folders get an empty detail and leave _pendingAreSuggestions false, so the card
        // asks "Add these N folders" instead of showing suggestions.
        if (droppedFolders is not null)
            _pendingFolders.AddRange(droppedFolders.Select(path => new PendingFolder(path, "")));
        ShowPendingFolders();
        // Selecting the first entry raises SectionList_SelectionChanged, which shows the folders
        // panel and collapses the others.
        SectionList.SelectedIndex = 0;
        // If this assignment raises ShowNotices_Changed, IsLoaded is still false, so the
        // preference that was just loaded is not written back.
        ShowNoticesCheckBox.IsChecked = LibraryNoticePreferenceStore.Load().ShowNotices;
        // These subscriptions are removed again on Closed, so the host and view model stop calling
        // into a window that has closed.
        host.LibraryScanStateChanged += Host_LibraryScanStateChanged;
        viewModel.LibraryFoldersChanged += ViewModel_LibraryFoldersChanged;
        Closed += (_, _) =>
        {
            host.LibraryScanStateChanged -= Host_LibraryScanStateChanged;
            viewModel.LibraryFoldersChanged -= ViewModel_LibraryFoldersChanged;
        };
        // The first data load waits until the window is loaded; if folders were dropped, focus
        // moves to the add button so the person can confirm right away.
        Loaded += async (_, _) =>
        {
            await RefreshAsync();
            if (_pendingFolders.Count > 0)
                AddPendingFoldersButton.Focus();
        };
        // Sets the initial button states before any data arrives; _folderCount is still 0 here, so
        // rescan and rebuild stay disabled until the first refresh.
        UpdateState();
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        for (var i = 0; i < _panels.Length; i++)
            _panels[i].Visibility = i == SectionList.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

    /// <summary>
    /// The host raises this when a scan starts and when it ends. The lists are reloaded only once
    /// no scan is running, so they show the scan's results; the returned task is discarded.
    /// </summary>
    private void Host_LibraryScanStateChanged(object? sender, EventArgs e)
    {
        UpdateState();
        if (!_host.IsLibraryScanRunning) _ = RefreshAsync();
    }

    /// <summary>
    /// Loads the folders and the individual files, then checks each hidden path with File.Exists on
    /// the thread pool so the UI thread stays free while paths are checked. Only after all loads
    /// finish does it replace the lists' sources.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var folders = await _viewModel.GetLibraryFoldersAsync();
            var individual = await _viewModel.GetIndividualFilesAsync();
            var hiddenPaths = _viewModel.HiddenPaths;
            var hidden = await Task.Run(() =>
                hiddenPaths.Select(path => new HiddenRow(path, File.Exists(path))).ToArray());
            // New FolderRow objects replace the old ones, so the selection is captured by path
            // first and matched again case-insensitively; if that folder is gone, nothing ends up
            // selected.
            var selectedFolder = (FolderList.SelectedItem as FolderRow)?.Path;
            FolderList.ItemsSource = folders.Select(folder => new FolderRow(folder)).ToArray();
            FolderList.SelectedItem = FolderList.Items.OfType<FolderRow>().FirstOrDefault(
                row => row.Path.Equals(selectedFolder, StringComparison.OrdinalIgnoreCase));
            IndividualList.ItemsSource = individual;
            HiddenList.ItemsSource = hidden;
            _folderCount = folders.Count;
            FolderCountText.Text = Count(folders.Count);
            IndividualCountText.Text = Count(individual.Count);
            HiddenCountText.Text = Count(hidden.Length);
            NoFoldersText.Visibility = folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoIndividualText.Visibility = individual.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoHiddenText.Visibility = hidden.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Runs after the counts are known, because whether suggestions are offered or cleared
            // depends on the number of folders.
            await RefreshSuggestionsAsync(folders.Count);
        }
        catch (Exception ex)
        {
            // Load failures only set the status; execution continues below, so the custom filters
            // and button states are still refreshed.
            _viewModel.StatusText = $"Could not read the library: {ex.Message}";
        }

        RefreshCustomFilters();
        UpdateState();
    }

    /// <summary>
    /// Zero shows as empty text rather than "0"; for example, 1234 becomes "1,234" under an en-US
    /// culture.
    /// </summary>
    private static string Count(int count) =>
        count == 0 ? "" : count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// A set comparison, so order does not matter; it is true when the picker differs from the
    /// saved types in any extension.
    /// </summary>
    private bool TypesChanged => !_typesPicker.SelectedExtensions.SetEquals(_viewModel.EnabledFileTypes);

    /// <summary>Builds the custom filter rows against the saved file types, keeping the selected filter
    /// (or the named one) selected.</summary>
    private void RefreshCustomFilters(string? selectName = null)
    {
        var enabled = _viewModel.EnabledFileTypes;
        // The rows are rebuilt as new objects, so the selection has to be matched again by name.
        // With no name given, the currently selected row's name is used, and if nothing matches,
        // the list ends up with no selection.
        selectName ??= (CustomFilterList.SelectedItem as CustomFilterRow)?.Name;
        var rows = _viewModel.CustomFileFilters
            .Select(filter => new CustomFilterRow(filter, enabled))
            .ToArray();
        CustomFilterList.ItemsSource = rows;
        CustomFilterList.SelectedItem = rows.FirstOrDefault(row =>
            row.Name.Equals(selectName, StringComparison.OrdinalIgnoreCase));
        NoCustomFiltersText.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Shows a separator and the count next to the heading, or nothing when there are no
        // filters.
        CustomFilterCountRun.Text = rows.Length == 0 ? "" : $"  ·  {rows.Length:N0}";
        // Counts catalog types that have at least one enabled extension, not extensions: a type
        // with two enabled extensions counts once.
        TypeCountText.Text = Count(
            FileTypeCatalog.Types.Count(type => type.Extensions.Any(enabled.Contains)));
    }

    /// <summary>
    /// The single place that works out which controls are enabled or visible. Call it after any
    /// change to _busy, the scan state, a list selection, the picker or the lists' contents.
    /// </summary>
    private void UpdateState()
    {
        var scanRunning = _host.IsLibraryScanRunning;
        // Folder, file and hidden-item actions need the window idle and no host scan running.
        var ready = !_busy && !scanRunning;
        AddFolderButton.IsEnabled = ready;
        AddPendingFoldersButton.IsEnabled = ready;
        // Only an online folder can be rescanned on its own; an offline folder can still be
        // removed.
        RescanFolderButton.IsEnabled = ready && FolderList.SelectedItem is FolderRow { IsOnline: true };
        RemoveFolderButton.IsEnabled = ready && FolderList.SelectedItem is not null;
        RescanAllButton.IsEnabled = ready && _folderCount > 0;
        RebuildButton.IsEnabled = ready && _folderCount > 0;
        AddFilesButton.IsEnabled = ready;
        RestoreSelectedButton.IsEnabled = ready && HiddenList.SelectedItems.Count > 0;
        RestoreAllButton.IsEnabled = ready && HiddenList.Items.Count > 0;
        ResetButton.IsEnabled = ready;
        var typesChanged = TypesChanged;
        SaveTypesButton.IsEnabled = ready && typesChanged && _typesPicker.HasSelection;
        // Undo and Recommended depend only on _busy, so the type selection can be edited during a
        // scan; saving waits until the scan ends, as the hint says.
        UndoTypesButton.IsEnabled = !_busy && typesChanged;
        RecommendedTypesButton.IsEnabled = !_busy;
        // The hint checks in order: an empty selection first, then an unsaved change (worded
        // differently while a scan runs), and otherwise it shows nothing.
        TypesHint.Text = !_typesPicker.HasSelection
            ? "Choose at least one file type."
            : typesChanged ? scanRunning ? "Save once the folder check is done." : "Not saved yet." : "";
        // The filter buttons ignore the scan state. Move down needs a next row: with 3 filters,
        // index 2 cannot move down and index 0 cannot move up.
        var index = CustomFilterList.SelectedIndex;
        var total = CustomFilterList.Items.Count;
        AddFilterButton.IsEnabled = !_busy;
        EditFilterButton.IsEnabled = !_busy && index >= 0;
        DeleteFilterButton.IsEnabled = !_busy && index >= 0;
        MoveFilterUpButton.IsEnabled = !_busy && index > 0;
        MoveFilterDownButton.IsEnabled = !_busy && index >= 0 && index < total - 1;
        // The progress bar covers both local work and host scans; the cancel button only applies
        // to a host scan.
        BusyProgress.Visibility = _busy || scanRunning ? Visibility.Visible : Visibility.Collapsed;
        CancelScanButton.Visibility = scanRunning ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets busy and updates the buttons before the first await, and reports a failure as "failure:
    /// message" in the status. Busy is cleared in finally, and the lists are then reloaded whether
    /// the action succeeded or failed.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action, string failure)
    {
        _busy = true;
        UpdateState();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = $"{failure}: {ex.Message}";
        }
        finally
        {
            _busy = false;
            UpdateState();
        }
        // The reload runs after _busy is cleared, so the UpdateState at the end of RefreshAsync
        // sees the window as ready.
        await RefreshAsync();
    }

    private void ViewModel_LibraryFoldersChanged(object? sender, LibraryFoldersChangedEventArgs e)
    {
        // Changes made during a scan or during this window's own work are skipped here, because
        // those paths reload when they end; otherwise the reload is queued on the dispatcher
        // instead of running inside the event.
        if (!_host.IsLibraryScanRunning && !_busy)
            _ = Dispatcher.BeginInvoke(RefreshAsync);
    }

    private void ShowNotices_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the change raised while the constructor sets the initial checkbox value.
        if (!IsLoaded)
            return;

        // An indeterminate (null) IsChecked is saved as false.
        LibraryNoticePreferenceStore.Save(
            new LibraryNoticePreference(ShowNoticesCheckBox.IsChecked.GetValueOrDefault()));
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e) => _host.CancelLibraryScan();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// When folders exist, suggestions are cleared but dropped folders are left alone. With no
    /// folders, the view model is asked for suggestions unless they were dismissed or something is
    /// already pending.
    /// </summary>
    private async Task RefreshSuggestionsAsync(int folderCount)
    {
        if (folderCount > 0)
        {
            if (!_pendingAreSuggestions)
                return;
            _pendingFolders.Clear();
            _pendingAreSuggestions = false;
            ShowPendingFolders();
            return;
        }
        if (_suggestionsDismissed || _pendingFolders.Count > 0)
            return;
        var suggestions = await _viewModel.SuggestLibraryFoldersAsync();
        // The pending count is checked again after the await, so suggestions are not added on top
        // of folders that became pending while the query ran, for example through another refresh.
        if (suggestions.Count == 0 || _pendingFolders.Count > 0)
            return;
        _pendingFolders.AddRange(suggestions.Select(suggestion =>
            new PendingFolder(suggestion.Path, DescribeSuggestion(suggestion))));
        _pendingAreSuggestions = true;
        ShowPendingFolders();
    }

    private static string DescribeSuggestion(LibraryFolderSuggestion suggestion)
    {
        // For example, ItemCount 1 gives "  ·  1 item in your library" and 12 gives "  ·  12 items
        // in your library".
        var detail = $"  ·  {suggestion.ItemCount:N0} item{(suggestion.ItemCount == 1 ? "" : "s")} in your library";
        return LibraryFolderPaths.IsBroadFolder(suggestion.Path) ? detail + ", a large folder" : detail;
    }

    /// <summary>
    /// Gives the list a fresh array on each call so it shows the current contents; the whole card
    /// collapses when nothing is pending.
    /// </summary>
    private void ShowPendingFolders()
    {
        PendingFolderList.ItemsSource = _pendingFolders.ToArray();
        var single = _pendingFolders.Count == 1;
        if (_pendingAreSuggestions)
        {
            PendingFoldersTitle.Text = single ? "Suggested folder" : "Suggested folders";
            PendingFoldersNote.Text = single
                ? "The files already in your library are in this folder. Add it so new files there show up on their own, or choose your own with Add folder."
                : "The files already in your library are in these folders. Add them so new files there show up on their own, or choose your own with Add folder.";
        }
        else
        {
            PendingFoldersTitle.Text = single
                ? "Add this folder to your library?"
                : $"Add these {_pendingFolders.Count:N0} folders to your library?";
            PendingFoldersNote.Text = "";
        }
        // The note stays hidden for dropped folders, because their note text is empty.
        PendingFoldersNote.Visibility = PendingFoldersNote.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        PendingFoldersCard.Visibility = _pendingFolders.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void AddPendingFolders_Click(object sender, RoutedEventArgs e)
    {
        // The pending list is captured and cleared before adding, so the card collapses at once
        // and the suggestion flag is reset.
        var paths = _pendingFolders.Select(folder => folder.Path).ToArray();
        _pendingFolders.Clear();
        _pendingAreSuggestions = false;
        ShowPendingFolders();
        await AddFoldersAsync(paths);
    }

    private void DismissPendingFolders_Click(object sender, RoutedEventArgs e)
    {
        // Only a dismissal of suggestions is remembered; dismissing dropped folders still lets
        // suggestions appear later.
        if (_pendingAreSuggestions)
            _suggestionsDismissed = true;
        _pendingFolders.Clear();
        _pendingAreSuggestions = false;
        ShowPendingFolders();
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose folders to add to your library",
            Multiselect = true
        };
        // A cancelled dialog adds nothing.
        if (dialog.ShowDialog(this) != true) return;
        await AddFoldersAsync(dialog.FolderNames);
    }

    /// <summary>
    /// Each path first passes the broad-folder confirmation; declined paths are skipped silently,
    /// and failed ones leave a note. Listing runs inside RunBusyAsync, while the rescan of the
    /// listed folders runs afterwards through the host.
    /// </summary>
    private async Task AddFoldersAsync(IReadOnlyList<string> folderPaths)
    {
        var listed = new List<string>();
        var notes = new List<string>();
        await RunBusyAsync(async () =>
        {
            foreach (var path in folderPaths)
            {
                if (!ConfirmBroadFolder(this, path))
                    continue;
                var result = await _viewModel.ListLibraryFolderAsync(path);
                if (result.Folder is null)
                {
                    // Falls back to a generic message when the result carries no error text.
                    notes.Add(result.Error ?? $"{path} could not be added.");
                    continue;
                }
                listed.Add(result.Folder.Path);
                // Adding a folder that contains folders already in the library replaces them; the
                // note names the folders it now includes.
                if (result.ReplacedFolders.Count > 0)
                    notes.Add($"{result.Folder.Path} now includes {string.Join(", ", result.ReplacedFolders)}.");
            }
        }, "Could not add the folder");
        // Only the folders just listed are rescanned, not the whole library.
        if (listed.Count > 0)
            await _host.RunLibraryRescanAsync(listed);
        // When something was listed, the notes are appended to the existing status text; otherwise
        // they replace it.
        if (notes.Count > 0)
            _viewModel.StatusText = listed.Count > 0
                ? $"{_viewModel.StatusText} {string.Join(" ", notes)}"
                : string.Join(" ", notes);
    }

    /// <summary>A folder close to a whole drive or a whole user profile folds a very large part of the
    /// computer into the search, so the person confirms before it is listed. Narrower folders are added
    /// right away.</summary>
    internal static bool ConfirmBroadFolder(Window owner, string folderPath)
    {
        if (!LibraryFolderPaths.IsBroadFolder(folderPath))
            return true;
        // Resolves the path to a full path so the prompt shows an absolute path even if a relative
        // one was passed.
        var path = Path.GetFullPath(folderPath);
        // No is the default button, so pressing Enter declines.
        return MessageBox.Show(owner,
            $"Add {path} and all its subfolders to the library? " +
            "Checking it may take a while and add many files to the kis3d library. " +
            "Your original files will not be changed.",
            "Add a large folder", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private async void RescanFolder_Click(object sender, RoutedEventArgs e)
    {
        // Needs only a selected row here; the button itself is enabled only for online folders.
        if (FolderList.SelectedItem is not FolderRow row) return;
        await _host.RunLibraryRescanAsync([row.Path]);
    }

    /// <summary>
    /// A null folder list asks the host for a rescan of every library folder.
    /// </summary>
    private async void RescanAll_Click(object sender, RoutedEventArgs e) => await _host.RunLibraryRescanAsync(null);

    private async void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not FolderRow row) return;
        // No is the default button; the removal runs through RunBusyAsync, so the lists reload
        // afterwards.
        var confirm = MessageBox.Show(this,
            $"Remove {row.Path} from the library?\n\nIts items are taken out of the list, with their favorites, categories and saved print setups, unless another library folder includes them. Your files are not changed, and adding the folder again brings them back.",
            "Remove folder", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        await RunBusyAsync(() => _viewModel.RemoveLibraryFolderAsync(row.Path), "Could not remove the folder");
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add files to your library",
            Filter = BuildFileFilter(_viewModel.EnabledFileTypes),
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        await RunBusyAsync(() => _host.AddFilesAsync(dialog.FileNames, this), "Could not add the selected files");
    }

    /// <summary>File dialog filter for the types that are turned on: all of them together, then one entry
    /// per group, then all files.</summary>
    internal static string BuildFileFilter(IReadOnlySet<string> enabled)
    {
        var parts = new List<string>();
        // Flattens the catalog's extensions in catalog order and keeps the enabled ones; if none
        // are enabled, the combined entry is left out.
        var shown = FileTypeCatalog.Types.SelectMany(type => type.Extensions).Where(enabled.Contains).ToArray();
        if (shown.Length > 0)
            parts.Add($"Files kis3d shows|{ExtensionPattern(shown)}");
        // Groups with no enabled extension get no entry.
        foreach (var group in FileTypeCatalog.Groups)
        {
            var extensions = group.Extensions.Where(enabled.Contains).ToArray();
            if (extensions.Length > 0)
                parts.Add($"{group.Name} ({FileTypeChoices.ShortList(extensions)})|{ExtensionPattern(extensions)}");
        }
        // Added unconditionally, so the filter is never empty even when no type is enabled.
        parts.Add("All files|*.*");
        // Each part is already a "name|pattern" pair, so joining the parts with a pipe gives the
        // name, pattern, name, pattern sequence the dialog expects.
        return string.Join("|", parts);
    }

    /// <summary>WPF file dialog pattern: <c>*.gcode;*.3mf;*.stl</c></summary>
    internal static string ExtensionPattern(IEnumerable<string> extensions) =>
        string.Join(";", extensions.Select(extension => $"*.{extension}"));

    private async void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        var paths = HiddenList.SelectedItems.OfType<HiddenRow>().Select(row => row.Path).ToArray();
        if (paths.Length == 0) return;
        await RunBusyAsync(() => _viewModel.RestoreHiddenItemsAsync(paths), "Could not restore the items");
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        // Restores every listed row, including rows whose file was not found.
        var paths = HiddenList.Items.OfType<HiddenRow>().Select(row => row.Path).ToArray();
        if (paths.Length == 0) return;
        await RunBusyAsync(() => _viewModel.RestoreHiddenItemsAsync(paths), "Could not restore the items");
    }

    /// <summary>
    /// Only changes the picker; nothing is saved until Save is clicked.
    /// </summary>
    private void UseRecommendedTypes_Click(object sender, RoutedEventArgs e) => _typesPicker.UseRecommended();

    private void UndoTypes_Click(object sender, RoutedEventArgs e) => _typesPicker.Select(_viewModel.EnabledFileTypes);

    /// <summary>Saves the chosen types once the person has confirmed the items the change takes away. If
    /// types were turned on and the library has folders, the folders are checked again afterwards.</summary>
    private async void SaveTypes_Click(object sender, RoutedEventArgs e)
    {
        var selection = _typesPicker.SelectedExtensions;
        if (selection.Count == 0)
            return;

        // The preview is taken before anything is saved; declining the confirmation leaves the
        // saved types unchanged.
        var preview = _viewModel.PreviewFileTypeChange(selection);
        if (preview.ItemsLeaving.Count > 0 && !LibrarySetupWindow.ConfirmItemsLeaving(this, preview))
            return;

        // Assigned inside the lambda; it stays null if the save throws.
        FileTypeChange? change = null;
        await RunBusyAsync(async () => change = await _viewModel.SaveFileTypesAsync(selection),
            "Could not save the file types");
        // Resyncs the picker with whatever is saved now, even after a failed save, so TypesChanged
        // reflects the stored state.
        _typesPicker.Select(_viewModel.EnabledFileTypes);
        RefreshCustomFilters();
        UpdateState();
        // A rescan follows only when the save returned a change that turned some types on and the
        // library has at least one folder.
        if (change?.TurnedOn is { Count: > 0 } && _folderCount > 0)
            await _host.RunLibraryRescanAsync(null);
    }

    private void CustomFiltersToggle_Changed(object sender, RoutedEventArgs e) =>
        CustomFiltersSection.Visibility = CustomFiltersToggle.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;

    private async void AddFilter_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the existing filters and the enabled types; the new filter is appended
        // at the end and selected by name.
        var dialog = new CustomFilterDialog(_viewModel.CustomFileFilters, _viewModel.EnabledFileTypes)
            { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } filter)
            return;
        await SaveCustomFiltersAsync(_viewModel.CustomFileFilters.Append(filter).ToArray(), filter.Name);
    }

    private async void EditFilter_Click(object sender, RoutedEventArgs e) => await EditSelectedFilterAsync();

    private async void CustomFilterList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click bypasses the disabled Edit button, so the busy state is checked here.
        if (!_busy && CustomFilterList.SelectedItem is not null)
            await EditSelectedFilterAsync();
    }

    private async Task EditSelectedFilterAsync()
    {
        if (CustomFilterList.SelectedItem is not CustomFilterRow row)
            return;
        var dialog = new CustomFilterDialog(_viewModel.CustomFileFilters, _viewModel.EnabledFileTypes, row.Filter)
            { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } edited)
            return;
        // The filter being edited is found by reference and replaced in place, so its position in
        // the order is kept.
        var filters = _viewModel.CustomFileFilters
            .Select(filter => ReferenceEquals(filter, row.Filter) ? edited : filter).ToArray();
        await SaveCustomFiltersAsync(filters, edited.Name);
    }

    private async void DeleteFilter_Click(object sender, RoutedEventArgs e)
    {
        if (CustomFilterList.SelectedItem is not CustomFilterRow row)
            return;
        var confirm = MessageBox.Show(this,
            $"Delete the filter \"{row.Name}\"?\n\nOnly the filter is deleted; no files leave the library.",
            "Delete filter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;
        // Removes the filter by reference. With a null name, RefreshCustomFilters falls back to
        // the deleted row's name, which normally no longer matches any row.
        var filters = _viewModel.CustomFileFilters.Where(filter => !ReferenceEquals(filter, row.Filter)).ToArray();
        await SaveCustomFiltersAsync(filters, null);
    }

    private async void MoveFilterUp_Click(object sender, RoutedEventArgs e) => await MoveSelectedFilterAsync(-1);

    private async void MoveFilterDown_Click(object sender, RoutedEventArgs e) => await MoveSelectedFilterAsync(1);

    /// <summary>
    /// Swaps the selected filter with its neighbour. For example, index 2 with offset -1 targets 1;
    /// after the swap, filters[1] is the moved filter, and it stays selected.
    /// </summary>
    private async Task MoveSelectedFilterAsync(int offset)
    {
        var index = CustomFilterList.SelectedIndex;
        var filters = _viewModel.CustomFileFilters.ToList();
        var target = index + offset;
        // No selection, or a move past either end, does nothing.
        if (index < 0 || target < 0 || target >= filters.Count)
            return;
        (filters[index], filters[target]) = (filters[target], filters[index]);
        await SaveCustomFiltersAsync(filters, filters[target].Name);
    }

    /// <summary>
    /// Works like RunBusyAsync, but reloads only the filter rows instead of every list, reselects
    /// by name and returns focus to the list so keyboard use can continue.
    /// </summary>
    private async Task SaveCustomFiltersAsync(IReadOnlyList<CustomFileFilter> filters, string? selectName)
    {
        _busy = true;
        UpdateState();
        try
        {
            await _viewModel.SaveCustomFileFiltersAsync(filters);
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = $"Could not save the custom filters: {ex.Message}";
        }
        finally
        {
            _busy = false;
        }
        RefreshCustomFilters(selectName);
        UpdateState();
        CustomFilterList.Focus();
    }

    private async void Rebuild_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Re-read all files?\n\nkis3d reads every file in your library folders again. This can take a while for a large library; you can keep using kis3d meanwhile. Favorites, categories, saved print setups and hidden items are kept.",
            "Re-read all files", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        // Passes null for all folders with rebuild set; No is the default button of the
        // confirmation.
        await _host.RunLibraryRescanAsync(null, rebuild: true);
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The reset dialog gets the item count and a check that validates the entered password
        // against the stored credentials through LibraryResetGuard.
        var credentials = new CredentialStore();
        var dialog = new ResetLibraryDialog(_viewModel.Models.Count,
            password => LibraryResetGuard.IsAuthorized(credentials, password)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Pending folders are cleared before the reset; _suggestionsDismissed is left as it is, so
        // dismissed suggestions stay dismissed.
        _pendingFolders.Clear();
        _pendingAreSuggestions = false;
        ShowPendingFolders();
        await RunBusyAsync(_host.ResetLibraryAsync, "Could not reset the library");
    }

    /// <summary>
    /// Detail is empty for dropped folders and holds the suggestion description for suggestions.
    /// </summary>
    private sealed record PendingFolder(string Path, string Detail);

    /// <summary>
    /// A binding row over a LibraryFolder; each property is computed again on every read.
    /// </summary>
    private sealed class FolderRow(LibraryFolder folder)
    {
        public string Path => folder.Path;
        public string Name => LibraryChangeText.FolderName(folder.Path);
        public string ParentPathSuffix
        {
            get
            {
                var parentPath = LibraryChangeText.ParentPath(folder.Path);
                // Prefixed with a separator, or empty when the folder has no parent path.
                return string.IsNullOrEmpty(parentPath) ? "" : $"  ·  {parentPath}";
            }
        }
        public bool IsOnline => folder.IsOnline;

        public string Detail
        {
            get
            {
                // An offline row shows only the offline note, with no count or date.
                if (!folder.IsOnline)
                    return "Offline · not reachable now, so its items are kept as they are";
                var items = $"{folder.ItemCount:N0} item{(folder.ItemCount == 1 ? "" : "s")}";
                // LastScannedUtc is treated as UTC whatever its Kind, converted to local time and
                // shown in the current culture's short "g" format; a null value means the folder
                // has not been checked yet.
                return folder.LastScannedUtc is { } when
                    ? $"Online · {items} · last checked {DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime():g}"
                    : "Online · not checked yet";
            }
        }
    }

    /// <summary>
    /// Existence is captured once, when RefreshAsync builds the row, and is not checked again.
    /// </summary>
    private sealed class HiddenRow(string path, bool exists)
    {
        public string Path => path;
        public string Name => System.IO.Path.GetFileName(path);
        public string Detail => exists ? path : $"{path} · file not found";
    }

    /// <summary>One row of the custom filters list. The note is only given when types the filter shows
    /// are turned off.</summary>
    private sealed class CustomFilterRow(CustomFileFilter filter, IReadOnlySet<string> enabled)
    {
        /// <summary>
        /// Exposes the original filter instance so edit and delete can find it by reference.
        /// </summary>
        public CustomFileFilter Filter => filter;
        public string Name => filter.Name;
        public string TypeList => FileTypeChoices.ShortList(filter.Extensions);

        /// <summary>Empty when none of the filter's types are turned off; otherwise tells whether the filter
        /// still shows its other types or nothing at all.</summary>
        public string Note
        {
            get
            {
                // A null result means none of the filter's types are turned off.
                var off = FileTypeChoices.TurnedOffNote(filter, enabled);
                if (off is null) return "";
                // The wording depends on whether any of the filter's extensions are still enabled.
                return FileTypeChoices.ActiveExtensions(filter, enabled).Count > 0
                    ? $"{off}, so this filter shows only the other types."
                    : $"{off}, so this filter is not in the type filter.";
            }
        }

        /// <summary>
        /// Recomputes Note, so the note row is hidden whenever the note text is empty.
        /// </summary>
        public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
