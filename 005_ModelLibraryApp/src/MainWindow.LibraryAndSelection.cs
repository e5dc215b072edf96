/*
 * Handles the main window's library work: folder change notices, adding dropped files and folders,
 * opening embroidery designs, signing out, library rescans, and keeping the model list selection
 * consistent. Folder changes from the view model are merged per folder into _libraryNoticeChanges
 * and shown in a notice that fades in and out, guarded by _libraryNoticeVersion so a late fade
 * cannot hide a refreshed notice. Rescans share one CancellationTokenSource in _indexCancellation,
 * which also marks a scan as running, and _userLibraryChecks keeps notices quiet during
 * user-started checks. Selection changes in ModelList are first trimmed to one format family, then
 * copied to the view model's SelectedModel, then used to schedule a preview load unless the
 * suppression flags say otherwise.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;
using ModelLibrary.Embroidery;
using Microsoft.Win32;


namespace ModelLibrary.App;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window, ILibraryManagerHost
{
    /// <summary>
    /// Merges each event's per-folder counts into the visible notice, so several events while it
    /// shows add up rather than replace each other.
    /// </summary>
    private void ViewModel_LibraryFoldersChanged(object? sender, LibraryFoldersChangedEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // The handler re-posts itself with the same arguments to the UI thread, where
            // CheckAccess passes and the rest runs.
            _ = Dispatcher.BeginInvoke(() => ViewModel_LibraryFoldersChanged(sender, e));
            return;
        }

        // Stays silent while the library manager is open, a user-started check is counting, or the
        // status popup is open.
        if (_libraryManagerOpen || _userLibraryChecks > 0 || LibraryStatusPopup.IsOpen)
        {
            return;
        }

        // The preference is loaded on each event, so switching notices off takes effect with the
        // next change.
        if (!LibraryNoticePreferenceStore.Load().ShowNotices)
        {
            return;
        }

        // Start a fresh set of changes when no notice is showing.
        if (LibraryNotice.Visibility != Visibility.Visible)
        {
            _libraryNoticeChanges.Clear();
        }

        foreach (var change in e.Changes)
        {
            // Counts for a folder already listed are summed: Added 2 followed by Added 3 and
            // Changed 1 for the same folder gives Added 5, Changed 1, Removed 0.
            _libraryNoticeChanges[change.FolderPath] = _libraryNoticeChanges.TryGetValue(change.FolderPath, out var existing)
                ? new LibraryFolderChange(change.FolderPath,
                    existing.Added + change.Added,
                    existing.Changed + change.Changed,
                    existing.Removed + change.Removed)
                : change;
        }

        // The text is built from all merged totals, not only from this event's changes.
        LibraryNoticeText.Text = LibraryChangeText.Notice(_libraryNoticeChanges.Values, 3);
        ShowLibraryNotice();
    }

    private void ShowLibraryNotice()
    {
        // Incrementing the version makes a fade-out started earlier by HideLibraryNotice leave the
        // notice visible when it completes, and removing the running animation lets the direct
        // Opacity assignments below take effect.
        _libraryNoticeVersion++;
        LibraryNotice.BeginAnimation(UIElement.OpacityProperty, null);

        if (LibraryNotice.Visibility == Visibility.Visible)
        {
            // An already visible notice is refreshed at full opacity.
            LibraryNotice.Opacity = 1;
        }
        else
        {
            LibraryNotice.Opacity = 0;
            LibraryNotice.Visibility = Visibility.Visible;
            LibraryNotice.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
        }

        // The timer restarts, so its interval counts from the latest update; while the pointer is
        // over the notice it stays stopped, and MouseLeave starts it again.
        _libraryNoticeTimer.Stop();
        if (!LibraryNotice.IsMouseOver)
        {
            _libraryNoticeTimer.Start();
        }
    }

    private void HideLibraryNotice()
    {
        _libraryNoticeTimer.Stop();
        if (LibraryNotice.Visibility != Visibility.Visible)
        {
            return;
        }

        // The fade captures this version; if ShowLibraryNotice runs before the fade ends, the
        // versions differ and the notice stays visible with its accumulated changes.
        var version = ++_libraryNoticeVersion;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            if (version == _libraryNoticeVersion)
            {
                LibraryNotice.Visibility = Visibility.Collapsed;
                // Changes are cleared only once the notice is fully collapsed, so the next notice
                // starts from zero.
                _libraryNoticeChanges.Clear();
            }
        };
        LibraryNotice.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// The timer is held while the pointer is on the notice, so it cannot close under the pointer.
    /// </summary>
    private void LibraryNotice_MouseEnter(object? sender, MouseEventArgs e)
    {
        _libraryNoticeTimer.Stop();
    }

    private void LibraryNotice_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (LibraryNotice.Visibility == Visibility.Visible)
        {
            _libraryNoticeTimer.Start();
        }
    }

    private void LibraryNoticeView_Click(object? sender, RoutedEventArgs e)
    {
        OpenLibraryStatusPanel();
    }

    private void LibraryNoticeClose_Click(object? sender, RoutedEventArgs e)
    {
        HideLibraryNotice();
    }
    /// <summary>
    /// Only file-system drops are accepted; other drag data leaves the overlay and effects
    /// untouched.
    /// </summary>
    private static bool HasDroppedFiles(DragEventArgs e)
    {
        return e.Data.GetDataPresent(DataFormats.FileDrop);
    }

    private void Window_PreviewDragOver(object? sender, DragEventArgs e)
    {
        if (!HasDroppedFiles(e))
        {
            return;
        }

        // Marking the event handled in the preview phase keeps child controls from refusing the
        // drop.
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        if (DropOverlay.Visibility != Visibility.Visible)
        {
            DropOverlay.Visibility = Visibility.Visible;
        }
    }

    private void Window_PreviewDragLeave(object? sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private async void Window_PreviewDrop(object? sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // For FileDrop data GetData returns the dropped paths as a string array; anything else
        // ends the drop here.
        if (!HasDroppedFiles(e) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        e.Handled = true;
        await AddDroppedPathsAsync(paths);
    }

    /// <summary>
    /// Splits the paths into folders and files; a path that is neither no longer exists and is
    /// ignored. With five dropped files of which two are unsupported, supportedFiles holds three
    /// and unsupported is 2.
    /// </summary>
    private async Task AddDroppedPathsAsync(IReadOnlyList<string> paths)
    {
        var folders = paths.Where(Directory.Exists).ToList();
        var files = paths.Where(File.Exists).ToList();
        var supportedFiles = files
            .Where(path => ModelFileScanner.IsSupportedFile(path, includeMedia: true))
            .ToList();
        var unsupported = files.Count - supportedFiles.Count;

        if (folders.Count == 0 && supportedFiles.Count == 0)
        {
            _viewModel.StatusText = "Drop folders, or 3D model, embroidery, image, PDF or video files, to add them to the library.";
            return;
        }

        if (supportedFiles.Count > 0)
        {
            // When a prompt about turned-off types will be needed, it is queued on the dispatcher,
            // so the drop handler finishes before the message box opens.
            if (_viewModel.FindTurnedOffTypes(supportedFiles).Count > 0)
            {
                _ = Dispatcher.BeginInvoke(async () => await AddFilesOfferingTurnOnAsync(supportedFiles, this, unsupported));
            }
            else
            {
                await AddFilesOfferingTurnOnAsync(supportedFiles, this, unsupported);
            }
        }

        if (folders.Count > 0)
        {
            // Folders go to the library manager after the files, through a queued call with its
            // own copy of the list.
            _ = Dispatcher.BeginInvoke(() => OpenLibraryManager(folders.ToList()));
        }
    }

    /// <summary>
    /// Adds the files to the library, but first offers to turn on
    /// any of their types that are switched off. Turning them on
    /// and rescanning the library folders is chosen by clicking
    /// Yes, which is always offered here.
    /// </summary>
    private async Task AddFilesOfferingTurnOnAsync(IReadOnlyList<string> files, Window owner, int unsupported = 0)
    {
        // All failures end up in the status text, so neither the drop handler nor the library
        // manager sees an exception from here.
        try
        {
            var turnedOff = _viewModel.FindTurnedOffTypes(files);
            var skippedNote = "";
            var turnedOn = false;

            if (turnedOff.Count > 0)
            {
                // notAdded counts the files whose type is currently off, which is the number that
                // the prompt and the skipped note report.
                var typeNames = FileTypeChoices.DescribeTypes(turnedOff, _viewModel.EnabledFileTypes);
                var notAdded = files.Count(path => !_viewModel.IsFileTypeOn(path));

                var choice = MessageBox.Show(owner,
                    $"{FileTypeChoices.Capitalize(typeNames)} are turned off, so {notAdded:N0} of these files can't be added.\n\n" +
                    $"Turn on {typeNames} and add them? garsario will also check your library folders for {typeNames}.",
                    "File type turned off",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);

                if (choice == MessageBoxResult.Yes)
                {
                    // Saving the enabled extensions plus every extension of the turned-off types
                    // makes IsFileTypeOn accept these files in the check below.
                    await _viewModel.SaveFileTypesAsync(_viewModel.EnabledFileTypes.Concat(
                        turnedOff.SelectMany(type => type.Extensions)));
                    turnedOn = true;
                }
                else
                {
                    skippedNote = $" {notAdded:N0} skipped because {typeNames} are turned off. Turn them on in Manage library > File types.";
                }
            }

            // If no file's type is on, nothing is added and the status is emptied so that only the
            // skipped and unsupported notes remain.
            if (files.Any(_viewModel.IsFileTypeOn))
            {
                await _viewModel.AddFilesAsync(files);
            }
            else
            {
                _viewModel.StatusText = "";
            }

            // Trim drops the leading space of the notes: an empty status, two skipped files and
            // one unsupported file give "2 skipped because … 1 unsupported file(s) skipped."
            _viewModel.StatusText = (_viewModel.StatusText + skippedNote +
                (unsupported > 0 ? $" {unsupported:N0} unsupported file(s) skipped." : "")).Trim();

            if (turnedOn)
            {
                // The rescan is user-initiated so folder notices stay quiet while it finds files
                // of the newly enabled types; it returns at once if another check is running.
                await RunLibraryRescanAsync(userInitiated: true);
            }
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = "Could not add the files: " + ex.Message;
        }
    }

    private async void OpenEmbroideryDesign_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open embroidery design(s)",
            Filter = "Tajima DST files (*.dst)|*.dst",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await OpenEmbroideryDesignsAsync(dialog.FileNames);
    }

    /// <summary>
    /// Designs open one after another, each viewer modal, so the next file is read only after the
    /// previous viewer closes. Only format and IO errors are collected; any other exception leaves
    /// the loop.
    /// </summary>
    private async Task OpenEmbroideryDesignsAsync(IReadOnlyList<string> paths)
    {
        var failures = new List<string>();

        foreach (var path in paths)
        {
            try
            {
                // Parsing runs on a worker thread so the window stays responsive while a large
                // file is read.
                var design = await Task.Run(() => DstReader.Read(path));
                var viewer = new EmbroideryViewerWindow(design, Path.GetFileName(path))
                {
                    Owner = this
                };
                viewer.ShowDialog();
            }
            catch (DstFormatException ex)
            {
                failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
            catch (IOException ex)
            {
                failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }

        if (failures.Count > 0)
        {
            MessageBox.Show(
                $"{failures.Count} of {paths.Count} file(s) could not be opened as DST embroidery designs:\n\n{string.Join("\n", failures)}",
                "Open Embroidery Design",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The login is forgotten first; if that fails, the window stays open and signed in.
        var store = new Security.CredentialStore();
        // Stay in a consistent state if the saved login cannot be removed.
        try
        {
            store.ForgetLogin();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not sign out: " + ex.Message, "Sign out", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A playing video is paused through the same handler as the play/pause button.
        if (_videoPlaying)
        {
            VideoPlayPause_Click(this, e);
        }

        // Both trial timers stop, so no trial check or display update runs while the window is
        // hidden behind the sign-in window.
        _trialAccessTimer.Stop();
        _trialDisplayTimer.Stop();
        Hide();

        // Only re-offer the trial if no paid license is in force and one
        // is still running; otherwise leave the sign-in screen the way
        // it originally appeared.
        var cachedTrial = _paidLicenseActive ? null : _trialManager.CachedAccess();
        // With a paid license no trial expiry is passed; otherwise the expiry is passed only while
        // the stored trial still allows access.
        var loginWindow = new LoginWindow(store,
            startsTrialOnLogin: false,
            paidLicenseActive: _paidLicenseActive,
            activeTrialExpiresAtUtc: cachedTrial?.IsAllowed == true ? cachedTrial.ExpiresAtUtc : null);
        // A successful sign-in shows the window again and restarts trial checks only without a
        // paid license; closing the sign-in window closes this window as well.
        if (loginWindow.ShowDialog() == true)
        {
            Show();
            Activate();
            UpdateTrialRemaining();
            if (!_paidLicenseActive)
            {
                ScheduleTrialCheck();
            }
        }
        else
        {
            // The sign-in window was closed without signing in.
            Close();
        }
    }

    private async Task ResetLibraryAsync()
    {
        // Loading is cancelled before the reset, and the selection is cleared afterwards so no
        // preview refers to removed models.
        _loadCancellation?.Cancel();
        await _viewModel.ResetLibraryAsync();
        ClearModelSelection_Click(this, new RoutedEventArgs());
        _viewModel.StatusText = "Library reset. Original files on your computer were not changed.";
    }

    private void CancelIndex_Click(object sender, RoutedEventArgs e)
    {
        _indexCancellation?.Cancel();
    }
    public event EventHandler? LibraryScanStateChanged;
    /// <summary>
    /// A running scan is recognised by the presence of its cancellation source.
    /// </summary>
    bool ILibraryManagerHost.IsLibraryScanRunning => _indexCancellation is not null;
    /// <summary>
    /// Rescans started from the library manager count as user-initiated, so folder notices stay
    /// quiet during them.
    /// </summary>
    Task ILibraryManagerHost.RunLibraryRescanAsync(IReadOnlyList<string>? folderPaths, bool rebuild)
        => RunLibraryRescanAsync(folderPaths, rebuild, true);
    void ILibraryManagerHost.CancelLibraryScan() => _indexCancellation?.Cancel();
    Task ILibraryManagerHost.ResetLibraryAsync() => ResetLibraryAsync();
    Task ILibraryManagerHost.AddFilesAsync(IReadOnlyList<string> filePaths, Window owner)
        => AddFilesOfferingTurnOnAsync(filePaths, owner);

    private async Task StartLibraryUpdatesAsync()
    {
        // Nothing is checked until library folders have been chosen.
        try
        {
            // Watched folders are refreshed first; with no library folders chosen there is nothing
            // to scan and the method returns.
            await _viewModel.RefreshWatchedFoldersAsync();
            if ((await _viewModel.GetLibraryFoldersAsync()).Count == 0)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = "Could not read the library folders: " + ex.Message;
            return;
        }

        await RunLibraryRescanAsync();
    }

    /// <summary>
    /// Checks the library folders for new, changed or removed files, or
    /// re-reads all files when rebuild is set. User-initiated checks are
    /// counted so that folder change notices stay quiet while they run.
    /// </summary>
    private async Task RunLibraryRescanAsync(
        IReadOnlyList<string>? folderPaths = null,
        bool rebuild = false,
        bool userInitiated = false)
    {
        // Only one check runs at a time.
        if (_indexCancellation is not null)
        {
            return;
        }

        // The source doubles as the running flag and is cleared in finally, so a failed or
        // cancelled scan does not block the next one.
        var cancellation = _indexCancellation = new CancellationTokenSource();
        if (userInitiated) _userLibraryChecks++;
        IndexProgress.Visibility = Visibility.Visible;
        CancelIndexButton.Visibility = Visibility.Visible;
        IndexProgress.IsIndeterminate = true;
        LibraryScanStateChanged?.Invoke(this, EventArgs.Empty);

        // The Progress is created on the UI thread, so its callback runs there; updates that
        // arrive after cancellation are ignored so they cannot overwrite the cancelled message.
        var progress = new Progress<ScanProgress>(update =>
        {
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            // For example: "CHECKING LIBRARY FOLDERS · 1,250 files checked · " followed by the
            // folder being walked.
            _viewModel.StatusText = $"{(rebuild ? "RE-READING ALL FILES" : "CHECKING LIBRARY FOLDERS")} · {update.FilesVisited:N0} files checked · {update.CurrentRoot}";
        });

        try
        {
            await _viewModel.RescanLibraryFoldersAsync(folderPaths, progress, cancellation.Token, rebuild);
        }
        catch (OperationCanceledException)
        {
            _viewModel.StatusText = (rebuild ? "Re-reading files" : "Library check") + " cancelled. Nothing was removed from the library.";
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = "Could not check the library folders: " + ex.Message;
        }
        finally
        {
            // Decrementing in finally lets notices resume even when the scan fails or is
            // cancelled.
            if (userInitiated) _userLibraryChecks--;
            cancellation.Dispose();
            _indexCancellation = null;
            IndexProgress.Visibility = Visibility.Collapsed;
            CancelIndexButton.Visibility = Visibility.Collapsed;
            LibraryScanStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Only SelectedModel changes matter; a change made while loads are suppressed does not
    /// schedule a second load.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.SelectedModel))
        {
            return;
        }

        if (_suppressSelectionLoadSchedule)
        {
            return;
        }

        ScheduleSelectedModelsLoad();
    }

    private void ModelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A correction removes items, which raises SelectionChanged again while the flag is set;
        // that nested call does the updates below, so this outer call stops here.
        if (!_suppressSelectionCorrection && EnforceSingleFormatFamily(e))
        {
            return;
        }

        UpdateLibrarySelectionActions();
        SyncSelectedModelWithListSelection();

        if (_suppressSelectionLoadSchedule)
        {
            return;
        }

        ScheduleSelectedModelsLoad();
    }

    /// <summary>
    /// Keeps ViewModel.SelectedModel consistent with ModelList selection.
    /// </summary>
    /// <remarks>
    /// When nothing is selected in the list, SelectedModel is cleared.
    /// Otherwise the stored selection stays within the current selected items.
    /// </remarks>
    private void SyncSelectedModelWithListSelection()
    {
        // The view model's choice is kept if it is still among the selected items; otherwise the
        // last entry of SelectedItems becomes SelectedModel.
        var selected = ModelList.SelectedItems.OfType<ModelItem>().ToList();
        if (selected.Count == 0)
        {
            if (_viewModel.SelectedModel is not null)
            {
                _viewModel.SelectedModel = null;
            }
            return;
        }

        var current = _viewModel.SelectedModel;
        if (current is not null && selected.Any(model => ReferenceEquals(model, current)))
        {
            return;
        }

        _viewModel.SelectedModel = selected[^1];
    }

    /// <summary>
    /// Returns true after removing items outside one format family. The family comes from the last
    /// newly added item, or else from the first selected one. Selecting two model files and then
    /// Ctrl+clicking a PDF makes the PDF family the target and removes both model files.
    /// </summary>
    private bool EnforceSingleFormatFamily(SelectionChangedEventArgs e)
    {
        var selected = ModelList.SelectedItems.OfType<ModelItem>().ToList();
        if (selected.Count == 0)
        {
            return false;
        }

        var added = e.AddedItems.OfType<ModelItem>().ToList();
        var targetFamily = added.Count > 0 ? FormatFamily(added[^1]) : FormatFamily(selected[0]);
        var invalidItems = selected.Where(model => FormatFamily(model) != targetFamily).ToList();
        // PDF and video previews show one file, so among several of that family only the newly
        // added one, or else the last selected, is kept.
        if (targetFamily is FormatFamilyPdf or "video")
        {
            // A newly added second PDF/video supersedes an earlier one.
            var retainableItems = selected.Where(model => FormatFamily(model) == targetFamily).ToList();
            if (retainableItems.Count > 1)
            {
                var keep = added.Count > 0 && FormatFamily(added[^1]) == targetFamily
                    ? added[^1]
                    : retainableItems[^1];
                invalidItems.AddRange(retainableItems.Where(model => !ReferenceEquals(model, keep)));
            }
        }
        invalidItems = invalidItems.Distinct().ToList();

        if (invalidItems.Count == 0)
        {
            return false;
        }

        // The flag stops the SelectionChanged events raised by these removals from starting
        // another correction.
        _suppressSelectionCorrection = true;
        try
        {
            foreach (var model in invalidItems)
            {
                ModelList.SelectedItems.Remove(model);
            }
        }
        finally
        {
            _suppressSelectionCorrection = false;
        }
        return true;
    }

    /// <summary>
    /// The format is compared in upper case, so "dst" and "DST" both map to embroidery; a format
    /// that neither scanner supports falls through to model.
    /// </summary>
    private static string FormatFamily(ModelItem model)
    {
        var format = model.Format?.ToUpperInvariant();
        return format == "DST" ? "embroidery" :
            TwoDimensionalFileScanner.IsSupportedFormat(format) ? FormatFamilyPdf :
            VideoFileScanner.IsSupportedFormat(format) ? "video" :
            "model";
    }

    /// <summary>
    /// With no model, the 3D model layout is used.
    /// </summary>
    private void UpdateDetailsForFormat(ModelItem? model)
    {
        // Dimensions apply to 3D models and embroidery; triangles and
        // scaling apply only to 3D models.
        var format = model is null ? "model" : FormatFamily(model);
        DimensionsChip.Visibility = format is "model" or "embroidery"
            ? Visibility.Visible
            : Visibility.Collapsed;
        TrianglesChip.Visibility = format == "model" ? Visibility.Visible : Visibility.Collapsed;
        ScaleModelButton.Visibility = format == "model" ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool IsEmbroideryFormat(ModelItem model)
    {
        return string.Equals(model.Format, "DST", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTwoDimensionalFormat(ModelItem model)
    {
        return TwoDimensionalFileScanner.IsSupportedFormat(model.Format);
    }

    private static bool IsVideoFormat(ModelItem model)
    {
        return VideoFileScanner.IsSupportedFormat(model.Format);
    }

    private void UpdateLibrarySelectionActions()
    {
        // SelectionChanged can arrive before the window has finished initialising, when the named
        // elements below may not be ready.
        if (!IsInitialized)
        {
            return;
        }

        CategoryAssignmentPanel.Visibility = Visibility.Collapsed;
        var count = ModelList.SelectedItems.Count;
        // The bar for bulk actions appears only when more than one item is selected.
        SelectionBar.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        SelectionCountText.Text = $"{count:N0} selected";
        UpdateOpenInSlicerButton();
    }

    private async void FavoriteSelected_Click(object? sender, RoutedEventArgs e)
    {
        var selected = ModelList.SelectedItems.OfType<ModelItem>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // If any selected item is not a favorite, turn all on; otherwise all off.
        var favorite = selected.Any(model => !model.IsFavorite);
        // Each change is awaited in turn, so they are saved one after another.
        foreach (var model in selected)
        {
            await _viewModel.SetFavoriteAsync(model, favorite);
        }

        _viewModel.StatusText = favorite
            ? $"Added {selected.Count:N0} models to favorites."
            : $"Removed {selected.Count:N0} models from favorites.";
    }

    /// <summary>
    /// Preview handlers run before the ListBox applies its own click selection.
    /// </summary>
    private void Card_PreviewMouseRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Keep an existing multi-selection on right-clicks inside it; only a
        // right-click on an unselected item moves the selection to that item.
        if (sender is FrameworkElement { DataContext: ModelItem model } &&
            !ModelList.SelectedItems.Contains(model))
        {
            ModelList.SelectedItem = model;
        }
    }

    /// <summary>
    /// A plain click is left to the ListBox; only a Ctrl+click on a card outside its buttons is
    /// handled here.
    /// </summary>
    private void Card_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Ctrl+click toggles a card's membership in the ListBox's native
        // multi-selection without deselecting what is already selected.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 ||
            sender is not FrameworkElement { DataContext: ModelItem model })
        {
            return;
        }

        // Cards contain buttons; leave Ctrl+clicks on buttons to their normal behaviour.
        for (var current = e.OriginalSource as DependencyObject;
             current is not null && current != sender;
             current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is ButtonBase)
            {
                return;
            }
        }

        // Handling the event stops the ListBox from replacing the selection, and the item is added
        // or removed by hand.
        e.Handled = true; // suppress native single-selection replacement
        var wasSelected = ModelList.SelectedItems.Contains(model);
        if (wasSelected) ModelList.SelectedItems.Remove(model);
        else ModelList.SelectedItems.Add(model);

        // Only move focus to a newly selected model, never to an item that
        // the click deselected.
        if (!wasSelected &&
            ModelList.ItemContainerGenerator.ContainerFromItem(model) is UIElement container)
        {
            container.Focus();
        }
    }

    private void MoreActions_Click(object? sender, RoutedEventArgs e)
    {
        // The button's context menu is anchored to the button and opened on a left click.
        if (sender is Button { ContextMenu: ContextMenu menu } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }
    /// <summary>
    /// The message counts the filtered models that are visible in the list.
    /// </summary>
    private void SelectAllModels_Click(object? sender, RoutedEventArgs e)
    {
        ModelList.SelectAll();
        _viewModel.StatusText = $"Selected {_viewModel.FilteredModels.Count:N0} visible model(s).";
    }

    private void ClearModelSelection_Click(object? sender, RoutedEventArgs e)
    {
        _selectionLoadVersion++;
        // The flag keeps both the view model's PropertyChanged and the list's SelectionChanged
        // from scheduling a load for the empty selection.
        _suppressSelectionLoadSchedule = true;
        try
        {
            ModelList.UnselectAll();
            _viewModel.SelectedModel = null;
        }
        finally
        {
            _suppressSelectionLoadSchedule = false;
        }

        // With the selection gone, every piece of preview state is reset: loaded models, PDF,
        // video, viewport, scale controls and the property list.
        _loadedModels = [];
        _loadedPrimaryPath = null;
        _openedEmbroideryPath = null;
        SyncCategoryBox(null);
        HidePdfView();
        HideVideoView();
        ModelPreview.ClearModel();
        SyncRemovedParts();
        UpdateWireframeApproximationHint();
        UpdateScaleControls(null);
        _viewModel.SetSelectedProperties([]);
        ViewportHint.Text = "Select a model, image, PDF, or video to preview";
        _viewModel.StatusText = "Model selection cleared.";
    }
}
