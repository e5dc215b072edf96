/*
 * Sets up the main window and its saved state. It restores the stored build plate choice, window
 * bounds and pane widths, connects view-model and preview events to handlers, and on load
 * initializes the library, runs first-time setup if needed, then checks for updates and starts
 * library updates. Trial access is rechecked by a timer whose interval comes from the cached
 * expiry, and the license dialog can switch between paid and trial states or shut the application
 * down. Layout is saved while closing, and timers are stopped and indexing cancelled once closed.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ModelLibrary.App.Controls;
using ModelLibrary.App.Licensing;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.App.Updates;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Rendering.Loaders;
using ModelLibrary.Rendering.Scene;
using Microsoft.Web.WebView2.Core;

namespace ModelLibrary.App;

public partial class MainWindow : Window, ILibraryManagerHost
{
    /// <summary>
    /// Width of the properties column when collapsed to a strip. Any actual width above this value
    /// counts as a real expanded width worth remembering.
    /// </summary>
    private const double PropertiesCollapsedWidth = 44;

    private readonly MainViewModel _viewModel = new();
    private readonly SceneManager _sceneManager = SceneManager.CreateDefault();
    private readonly ThreeMfModelLoader _threeMfLoader = new();
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Non-null while a library index run can be cancelled. UpdateLibraryPanelButtons disables
    /// rescanning while it is set, and the Closed handler cancels it.
    /// </summary>
    private CancellationTokenSource? _indexCancellation;
    private IReadOnlyList<ModelItem> _loadedModels = [];
    private string? _loadedPrimaryPath;
    private bool _selectionLoadScheduled;
    private bool _suppressSelectionLoadSchedule;
    private int _selectionLoadVersion;
    private bool _viewportExpanded;
    private GridLength _libraryWidthBeforeViewportExpand;
    private GridLength _workspaceWidthBeforeViewportExpand;
    /// <summary>
    /// Width the properties column returns to when it expands again. It is updated from the
    /// column's actual width on collapse, and from the saved layout clamped to 300–640.
    /// </summary>
    private double _propertiesExpandedWidth = 380;
    private bool _updatingCategoryBox;
    private bool _boundsWarningDismissed;
    /// <summary>
    /// Keys are file paths compared without regard to case, so differently cased spellings of one
    /// path share an entry.
    /// </summary>
    private readonly Dictionary<string, ModelProperty[]> _modelPropertiesByPath = new(StringComparer.OrdinalIgnoreCase);
    private bool _pdfViewInitialized;
    private string? _loadedPdfPath;
    private double _pdfZoom = 1;

    // Video preview
    private readonly System.Windows.Threading.DispatcherTimer _videoPositionTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _updatingVideoSeek;
    private bool _videoPlaying;

    // Trial enforcement
    private readonly LicenseManager _licenseManager;
    private readonly TrialManager _trialManager;
    /// <summary>
    /// The 15-minute interval is only a starting value. ScheduleTrialCheck replaces it before each
    /// start.
    /// </summary>
    private readonly DispatcherTimer _trialAccessTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    private readonly DispatcherTimer _trialDisplayTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _paidLicenseActive;
    private MainWindowLayout? _savedLayout;

    // Per-file placement offsets
    private readonly Dictionary<string, (double X, double Y)> _modelPlacementOffsets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _loadedPartCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _removedPartKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly SlicerHandoff _slicerHandoff = new();
    private readonly DispatcherTimer _busyTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private string? _busyOwner;
    private DateTime _busyStarted;
    private DateTime _busyShowAt;
    private TaskCompletionSource? _busyContinue;

    // Per-file scale.
    private readonly Dictionary<string, double> _modelScales = ModelScaleStore.Load();

    // Custom / printer build plate.
    private BuildPlateSize? _customBuildPlateSize;
    private bool _updatingBuildPlateSelection;
    /// <summary>
    /// The constructor replaces this initial value with the stored preference before the combo box
    /// is set.
    /// </summary>
    private int _lastBuildPlateSelectionIndex = 5;
    private const int PrinterBedIndex = 9;
    private string? _appliedPrinterBed;
    private PrinterProfile? _defaultSlicer;
    private const string SlicerBusyOwner = "slicer";

    // Library notices.
    private readonly DispatcherTimer _libraryNoticeTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private readonly Dictionary<string, LibraryFolderChange> _libraryNoticeChanges = new(StringComparer.OrdinalIgnoreCase);
    private readonly UpdateManager _updateManager = UpdateManager.CreateDefault();
    private readonly DispatcherTimer _libraryStatusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private int _libraryNoticeVersion;
    private bool _libraryManagerOpen;
    private int _userLibraryChecks;
    /// <summary>
    /// Time the status popup last closed. LibraryStatus_Click compares against it so the click that
    /// closed the popup does not reopen it at once.
    /// </summary>
    private DateTime _libraryPanelClosedUtc;

    private bool _suppressSelectionCorrection;

    private const string FormatFamilyPdf = "pdf";

    // The embroidery design behind the model in the preview.
    private string? _openedEmbroideryPath;

    private ScrollViewer? _modelListScrollViewer;

    internal MainWindow(LicenseManager licenseManager, TrialManager trialManager, bool paidLicenseActive)
    {
        InitializeComponent();

        // Restore the build plate selection and the custom build size before
        // anything loads.
        BuildPlatePreference buildPlatePreference = BuildPlatePreferenceStore.Load();
        _customBuildPlateSize = buildPlatePreference.CustomSize;
        _lastBuildPlateSelectionIndex = buildPlatePreference.SelectedIndex;
        // The combo box gets the stored index before UpdateCustomBuildPlateOption runs and before
        // Loaded applies the plate option, so the first scene uses the saved plate.
        BuildPlateSizeBox.SelectedIndex = _lastBuildPlateSelectionIndex;
        UpdateCustomBuildPlateOption();

        _licenseManager = licenseManager;
        _trialManager = trialManager;
        _paidLicenseActive = paidLicenseActive;

        _trialDisplayTimer.Tick += (_, _) => UpdateTrialRemaining();

        // The constructor cannot await, so the title uses the cached trial result. The timer
        // started below refreshes it later.
        if (!paidLicenseActive)
        {
            Title = $"kis3d — {_trialManager.CachedAccess().Message}";
        }

        UpdateTrialRemaining();

        _trialAccessTimer.Tick += TrialAccessTimer_Tick;
        if (!paidLicenseActive)
        {
            ScheduleTrialCheck();
        }

        // The license menu appears only when the license manager reports enforcement.
        LicenseMenuItem.Visibility = licenseManager.IsEnforced ? Visibility.Visible : Visibility.Collapsed;
        WindowChrome.ApplyDarkTitleBar(this);

        DataContext = _viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _viewModel.LibraryFoldersChanged += ViewModel_LibraryFoldersChanged;
        _libraryNoticeTimer.Tick += (_, _) => HideLibraryNotice();
        _libraryStatusTimer.Tick += (_, _) => _viewModel.LibraryStatus.Refresh();
        _libraryStatusTimer.Start();
        LibraryStatusPopup.CustomPopupPlacementCallback = PlaceLibraryStatusPopup;
        // Records the close time that LibraryStatus_Click uses to ignore the click that dismissed
        // the panel.
        LibraryStatusPopup.Closed += (_, _) => _libraryPanelClosedUtc = DateTime.UtcNow;
        LibraryScanStateChanged += (_, _) => UpdateLibraryPanelButtons();
        ModelPreview.SceneSelectionChanged += (_, _) => UpdateViewportSelectionStatus();
        ModelPreview.RemovedItemsChanged += (_, _) => SyncRemovedParts();
        ModelPreview.ScenePlacementsChanged += (_, _) => StoreViewportPlacements();
        _busyTimer.Tick += (_, _) => UpdateBusyCard();
        ModelPreview.BuildVolumeStatusChanged += (_, _) => UpdateBuildVolumeWarning();
        ModelPreview.HistoryChanged += (_, _) => UpdateViewportHistoryButtons();
        ModelPreview.WireframeApproximationChanged += (_, _) => UpdateWireframeApproximationHint();
        ModelPreview.RemoveSelectedRequested += (_, _) => RemoveViewportSelectedModelsFromPlate();

        _videoPositionTimer.Tick += (_, _) => UpdateVideoPosition();
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        _savedLayout = WindowLayoutStore.Load();
        RestoreWindowLayout(_savedLayout);

        // The order matters here. The plate option is applied first. InitializeAsync must finish
        // before NeedsFileTypeSetup is read. If setup is not completed, RunLibrarySetup has
        // already closed the window, so the handler returns without checking for updates or
        // starting library updates.
        Loaded += async (_, _) =>
        {
            BuildPlateOption_Changed(this, new RoutedEventArgs());
            // The returned value is not awaited, so the library initialization below does not wait
            // for it.
            RefreshDefaultSlicerAsync();
            await _viewModel.InitializeAsync();
            if (_viewModel.NeedsFileTypeSetup && !RunLibrarySetup())
            {
                return;
            }
            // The update check is discarded rather than awaited, so library updates start
            // alongside it. Its own try/catch absorbs any failure.
            _ = CheckForUpdatesOnStartupAsync();
            await StartLibraryUpdatesAsync();
        };
        // Saving happens in Closing, while the window still reports its bounds and column widths.
        Closing += (_, _) => SaveWindowLayout();
        Closed += (_, _) =>
        {
            _trialAccessTimer.Stop();
            _trialDisplayTimer.Stop();
            _libraryNoticeTimer.Stop();
            _libraryStatusTimer.Stop();
            HideVideoView();
            _indexCancellation?.Cancel();
            _viewModel.Shutdown();
        };
        // Pane widths are restored last, after InitializeComponent has created the columns and the
        // expander.
        RestorePaneLayout(_savedLayout);
    }

    /// <summary>
    /// Rejects a missing layout or one with NaN or infinite values. It then clamps the size into
    /// the range from the minimum size up to the virtual desktop, and the position so the whole
    /// window stays on that desktop.
    /// </summary>
    private void RestoreWindowLayout(MainWindowLayout? layout)
    {
        if (layout is null || !IsFinite(layout.Left) || !IsFinite(layout.Top) ||
            !IsFinite(layout.Width) || !IsFinite(layout.Height))
        {
            return;
        }

        double left = SystemParameters.VirtualScreenLeft;
        double top = SystemParameters.VirtualScreenTop;
        double virtualWidth = SystemParameters.VirtualScreenWidth;
        double virtualHeight = SystemParameters.VirtualScreenHeight;
        if (virtualWidth <= 0 || virtualHeight <= 0)
        {
            return;
        }

        // The upper bound is raised to at least MinWidth because Math.Clamp throws when min
        // exceeds max, which would happen with a virtual screen narrower than the minimum width.
        Width = Math.Clamp(layout.Width, MinWidth, Math.Max(MinWidth, virtualWidth));
        Height = Math.Clamp(layout.Height, MinHeight, Math.Max(MinHeight, virtualHeight));
        // Example: a desktop with left 0 and width 1920, and a saved width of 1000 at left 1500,
        // gives maxLeft 920, so Left becomes 920. Math.Max keeps maxLeft from dropping below left
        // when the window is wider than the desktop.
        double maxLeft = Math.Max(left, left + virtualWidth - Width);
        double maxTop = Math.Max(top, top + virtualHeight - Height);
        Left = Math.Clamp(layout.Left, left, maxLeft);
        Top = Math.Clamp(layout.Top, top, maxTop);
        // Manual placement is needed for WPF to use the Left and Top values just set instead of
        // its startup location rule.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = layout.IsMaximized ? WindowState.Maximized : WindowState.Normal;
    }

    private void RestorePaneLayout(MainWindowLayout? layout)
    {
        // With no saved layout, the column is brought into line with the expander's initial state
        // from the markup.
        if (layout is null)
        {
            SetPropertiesPanelCollapsed(!PropertiesExpander.IsExpanded);
            return;
        }

        // The ratio is clamped to 0.2–0.72, and 0.42 is used for a non-finite value. The two star
        // widths always sum to 1, so a saved 0.9 gives 0.72 for the library and 0.28 for the
        // workspace.
        double libraryWidthRatio = IsFinite(layout.LibraryWidthRatio)
            ? Math.Clamp(layout.LibraryWidthRatio, 0.2, 0.72)
            : 0.42;

        LibraryColumn.Width = new GridLength(libraryWidthRatio, GridUnitType.Star);
        WorkspaceColumn.Width = new GridLength(1 - libraryWidthRatio, GridUnitType.Star);
        if (IsFinite(layout.PropertiesWidth))
        {
            _propertiesExpandedWidth = Math.Clamp(layout.PropertiesWidth, 300, 640);
        }

        // The explicit call after setting IsExpanded sizes the column even when the property value
        // does not change, which would raise no Expanded or Collapsed event.
        PropertiesExpander.IsExpanded = layout.PropertiesExpanded;
        SetPropertiesPanelCollapsed(!layout.PropertiesExpanded);
    }

    private void SaveWindowLayout()
    {
        // In normal state the live bounds are stored. When maximized or minimized, RestoreBounds
        // supplies the normal-state rectangle, so restoring later keeps a usable size.
        Rect restoreBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        if (restoreBounds.IsEmpty || !IsFinite(restoreBounds.Left) || !IsFinite(restoreBounds.Top) ||
            !IsFinite(restoreBounds.Width) || !IsFinite(restoreBounds.Height))
        {
            return;
        }

        double libraryWidthRatio;
        // While the viewport is expanded the columns are in their temporary layout, so the ratio
        // comes from the widths captured before expansion. For example, 2* and 3* give 0.4.
        if (_viewportExpanded)
        {
            double total = _libraryWidthBeforeViewportExpand.Value + _workspaceWidthBeforeViewportExpand.Value;
            libraryWidthRatio = total > 0 ? _libraryWidthBeforeViewportExpand.Value / total : 0.42;
        }
        else
        {
            double total = LibraryColumn.ActualWidth + WorkspaceColumn.ActualWidth;
            libraryWidthRatio = total > 0 ? LibraryColumn.ActualWidth / total : 0.42;
        }

        // The live column width is used only when expanded and wider than the collapsed strip.
        // Otherwise the remembered expanded width is saved.
        double propertiesWidth = PropertiesExpander.IsExpanded && PropertiesColumn.ActualWidth > PropertiesCollapsedWidth
            ? PropertiesColumn.ActualWidth
            : _propertiesExpandedWidth;

        // Ratio and width are clamped to the same ranges RestorePaneLayout applies, so a saved
        // layout always reloads unchanged.
        WindowLayoutStore.Save(new MainWindowLayout(
            restoreBounds.Left,
            restoreBounds.Top,
            restoreBounds.Width,
            restoreBounds.Height,
            WindowState == WindowState.Maximized,
            Math.Clamp(libraryWidthRatio, 0.2, 0.72),
            Math.Clamp(propertiesWidth, 300, 640),
            PropertiesExpander.IsExpanded));
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// After the modal license dialog closes, a paid activation stops trial checks and drops the
    /// trial text from the title. A deactivation with no local activation left falls back to the
    /// trial if the cached result still allows it, and otherwise shows a notice and shuts the
    /// application down.
    /// </summary>
    private void License_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseWindow(_licenseManager, _trialManager)
        {
            Owner = this
        };
        window.ShowDialog();

        if (window.ActivatedPaidLicense)
        {
            _paidLicenseActive = true;
            _trialAccessTimer.Stop();
            Title = "kis3d";
            UpdateTrialRemaining();
        }

        if (window.WasDeactivated && !_licenseManager.HasLocalActivation)
        {
            _paidLicenseActive = false;
            TrialAccessResult trialAccess = _trialManager.CachedAccess();
            if (trialAccess.IsAllowed)
            {
                Title = $"kis3d — {trialAccess.Message}";
                UpdateTrialRemaining();
                ScheduleTrialCheck();
                return;
            }

            MessageBox.Show(
                "kis3d has been deactivated on this computer and will now close.",
                "kis3d License",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// The timer is stopped before the await, so no further tick can start a second check or a
    /// second dialog while this one runs. The paid flag is checked again after the await because
    /// the license menu may have activated a license in the meantime.
    /// </summary>
    private async void TrialAccessTimer_Tick(object? sender, EventArgs e)
    {
        if (_paidLicenseActive)
        {
            _trialAccessTimer.Stop();
            return;
        }

        _trialAccessTimer.Stop();
        TrialAccessResult access = await _trialManager.CheckAccessAsync();
        if (_paidLicenseActive)
        {
            return;
        }
        if (access.IsAllowed)
        {
            Title = $"kis3d — {access.Message}";
            UpdateTrialRemaining();
            ScheduleTrialCheck();
            return;
        }

        // Once the trial no longer allows access, an activation-required dialog opens. Any result
        // other than true closes the main window.
        var window = new LicenseWindow(_licenseManager, _trialManager, access.Message, activationRequired: true)
        {
            Owner = this
        };
        bool? result = window.ShowDialog();
        if (result != true)
        {
            Close();
            return;
        }

        if (window.ActivatedPaidLicense)
        {
            _paidLicenseActive = true;
            Title = "kis3d";
            UpdateTrialRemaining();
        }
        else
        {
            // The dialog closed with true but without a paid license, so the cached trial state is
            // shown and the next check is scheduled.
            Title = $"kis3d — {_trialManager.CachedAccess().Message}";
            UpdateTrialRemaining();
            ScheduleTrialCheck();
        }
    }

    /// <summary>
    /// The next check is timed to the cached expiry, kept between 1 second and 15 minutes, or 15
    /// minutes with no expiry. Expiry in 40 seconds gives 40 seconds, expiry in 2 hours gives 15
    /// minutes, and an expiry already passed gives 1 second.
    /// </summary>
    private void ScheduleTrialCheck()
    {
        TrialAccessResult access = _trialManager.CachedAccess();
        TimeSpan interval = access.ExpiresAtUtc is null
            ? TimeSpan.FromMinutes(15)
            : access.ExpiresAtUtc.Value - DateTimeOffset.UtcNow;

        if (interval <= TimeSpan.FromSeconds(1))
        {
            interval = TimeSpan.FromSeconds(1);
        }
        else if (interval > TimeSpan.FromMinutes(15))
        {
            interval = TimeSpan.FromMinutes(15);
        }

        _trialAccessTimer.Interval = interval;
        _trialAccessTimer.Start();
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            // Any exception here, or from the update dialog, is caught below so startup continues.
            UpdateCheckResult result = await _updateManager.CheckForUpdateAsync();
            if (!result.IsUpdateAvailable || result.LatestVersion is null)
            {
                return;
            }

            // A skipped version stays skipped for startup checks.
            if (_updateManager.IsSkipped(result.LatestVersion))
            {
                return;
            }

            var window = new UpdateWindow(_updateManager, result) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception)
        {
            // A failed startup check is simply skipped.
        }
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The menu item stays disabled during the check so repeated clicks cannot start
        // overlapping checks.
        var menuItem = (MenuItem)sender;
        menuItem.IsEnabled = false;
        UpdateCheckResult result = await _updateManager.CheckForUpdateAsync();
        menuItem.IsEnabled = true;

        if (result.IsUpdateAvailable)
        {
            var window = new UpdateWindow(_updateManager, result) { Owner = this };
            window.ShowDialog();
        }
        else
        {
            // With no update available, the result message is shown, with a warning icon only when
            // the check failed.
            MessageBox.Show(
                result.Message,
                "kis3d Update",
                MessageBoxButton.OK,
                result.Status == UpdateCheckStatus.CheckFailed ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }

    private void FindDuplicates_Click(object sender, RoutedEventArgs e)
    {
        var window = new DuplicateModelsWindow(_viewModel.Models) { Owner = this };
        window.ShowDialog();
    }

    private async void FilterFolders_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<LibraryFolder> roots;
        try
        {
            // If listing folders fails, an empty root list is used so the filter dialog still
            // opens.
            roots = await _viewModel.GetLibraryFoldersAsync();
        }
        catch (Exception)
        {
            roots = [];
        }

        // The callback lets the filter dialog open the library manager with the filter dialog
        // itself as owner.
        var window = new FolderFilterWindow(_viewModel, roots, owner => OpenLibraryManager(null, owner)) { Owner = this };
        window.ShowDialog();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ShowAllFiles();
    }

    private void PropertiesExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded is a routed event, so events bubbling up from nested elements are ignored. Only
        // the properties expander itself resizes the column.
        if (!ReferenceEquals(e.Source, PropertiesExpander))
        {
            return;
        }

        SetPropertiesPanelCollapsed(false);
        PlayPropertiesEntrance();
    }

    // Subtle reveal when the pane opens: a short fade plus a slide in from
    // the right.
    private void PlayPropertiesEntrance()
    {
        var duration = TimeSpan.FromMilliseconds(180);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        PropertiesContent.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        // The content slides 18 units from the right to its resting position over the same 180 ms
        // as the fade.
        PropertiesContentShift.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(18, 0, duration) { EasingFunction = ease });
    }

    private void PropertiesExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(e.Source, PropertiesExpander))
        {
            SetPropertiesPanelCollapsed(true);
        }
    }

    /// <summary>
    /// Collapsing remembers the current width only if it is wider than the strip, so a second
    /// collapse does not overwrite it with 44. The minimum width is lowered before the width is
    /// set, and the splitter is disabled so the strip cannot be dragged. Expanding raises the
    /// minimum back to 300 and restores the remembered width.
    /// </summary>
    private void SetPropertiesPanelCollapsed(bool collapsed)
    {
        if (collapsed)
        {
            if (PropertiesColumn.ActualWidth > PropertiesCollapsedWidth)
            {
                _propertiesExpandedWidth = PropertiesColumn.ActualWidth;
            }
            PropertiesColumn.MinWidth = PropertiesCollapsedWidth;
            PropertiesColumn.Width = new GridLength(PropertiesCollapsedWidth);
            PropertiesSplitter.IsEnabled = false;
        }
        else
        {
            PropertiesColumn.MinWidth = 300;
            PropertiesColumn.Width = new GridLength(_propertiesExpandedWidth);
            PropertiesSplitter.IsEnabled = true;
        }
    }

    // Runs the first-time file-type setup inside a standard modal dialog.
    // If the setup is not completed, the window closes and false is returned.
    private bool RunLibrarySetup()
    {
        var setup = new LibrarySetupWindow(_viewModel) { Owner = this };
        // The flag stays set for the whole dialog and is cleared in finally, even if the dialog
        // throws.
        _libraryManagerOpen = true;
        try
        {
            setup.ShowDialog();
        }
        finally
        {
            _libraryManagerOpen = false;
        }

        if (setup.Completed)
        {
            return true;
        }

        Close();
        return false;
    }

    private void ManageLibrary_Click(object sender, RoutedEventArgs e) => OpenLibraryManager();

    private void SetUpLibrary_Click(object sender, RoutedEventArgs e) => OpenLibraryManager();

    /// <summary>
    /// The status popup and any notice are closed before the modal manager opens. The window passes
    /// itself as host, and the owner defaults to the main window unless another window, such as the
    /// folder filter, supplies itself.
    /// </summary>
    private void OpenLibraryManager(IReadOnlyList<string>? droppedFolders = null, Window? owner = null)
    {
        LibraryStatusPopup.IsOpen = false;
        HideLibraryNotice();
        _libraryManagerOpen = true;
        try
        {
            var window = new LibraryManagerWindow(_viewModel, this, droppedFolders) { Owner = owner ?? this };
            window.ShowDialog();
        }
        finally
        {
            _libraryManagerOpen = false;
        }
    }

    private void LibraryStatus_Click(object sender, RoutedEventArgs e)
    {
        // With no library folders there is nothing to show in the status panel, so the manager
        // opens instead.
        if (!_viewModel.LibraryStatus.HasFolders)
        {
            OpenLibraryManager();
            return;
        }

        // Example: a popup that closed 120 ms earlier means this click was the one that dismissed
        // it, so the panel is not reopened.
        if (DateTime.UtcNow - _libraryPanelClosedUtc < TimeSpan.FromMilliseconds(300))
        {
            // Clicking the status button dismisses an open panel (the popup
            // has already closed itself on the click-away before this runs).
            return;
        }

        OpenLibraryStatusPanel();
    }

    private void OpenLibraryStatusPanel()
    {
        HideLibraryNotice();
        // Marks the status as seen before the popup opens.
        _viewModel.LibraryStatus.MarkSeen();
        UpdateLibraryPanelButtons();
        LibraryStatusPopup.IsOpen = true;
    }

    private void UpdateLibraryPanelButtons()
    {
        // Rescanning is allowed only when no index run is active and at least one folder exists.
        PanelRescanAllButton.IsEnabled = _indexCancellation is null && _viewModel.LibraryStatus.HasFolders;
    }

    private async void PanelRescanAll_Click(object sender, RoutedEventArgs e) =>
        await RunLibraryRescanAsync(rebuild: false, userInitiated: true);

    private void PanelManageLibrary_Click(object sender, RoutedEventArgs e) => OpenLibraryManager();

    // Places the status panel above its button, right-aligned with it.
    private CustomPopupPlacement[] PlaceLibraryStatusPopup(Size popupSize, Size targetSize, Point offset)
    {
        // The 14 and 4 offsets are scaled by the window's horizontal DPI to match the sizes the
        // callback receives. At 150% they become 21 and 6.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double gap = 14 * scale;
        double peek = 4 * scale;
        // The x offset right-aligns the popup with the button and shifts it right by the gap. The
        // y offset raises it by its own height, less the gap plus peek. With a 120-wide button, a
        // 400×300 popup and a scale of 1, the offsets are x -266 and y -290.
        return new[]
        {
            new CustomPopupPlacement(
                new Point(targetSize.Width - popupSize.Width + gap, -popupSize.Height + gap - peek),
                PopupPrimaryAxis.Vertical)
        };
    }
}
