/*
 * Edits, stores and applies printer profiles, then uses the chosen profile to send one or more
 * model files onward. Those files can be opened in a desktop slicer, sliced on the command line
 * (one model only), uploaded or exported through a printer connection, or added to the print
 * queue. The Loaded handler fills the profile list and queue from their stores and selects the
 * default profile, which copies that profile's fields into the controls under _suppressDirty.
 * SaveProfileAsync reads the controls back, validates them and writes the whole list. Every send
 * action calls it first and stops when it fails, so actions run against the saved _editing
 * profile. Long-running work goes through RunBusyAsync, which owns the one cancellation source
 * shared by the Cancel button and the Closed handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using ModelLibrary.Printing.Connections;
using ModelLibrary.Printing.Jobs;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Printing.Slicers;
using ModelLibrary.App.Services;

namespace ModelLibrary.App;

public partial class PrinterProfilesWindow : Window
{
    /// <summary>
    /// Non-blank model paths with case-insensitive duplicates removed; the constructor guarantees
    /// at least one entry.
    /// </summary>
    private readonly IReadOnlyList<string> _modelPaths;
    /// <summary>
    /// Per-path placements, keyed case-insensitively when defaulted, that are only handed to the
    /// desktop-slicer handoff.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SlicerModelPlacement> _modelPlacements;
    /// <summary>
    /// First model path; the single-model slice actions use only this one.
    /// </summary>
    private readonly string _modelPath;
    /// <summary>
    /// When false, the Upload, Slice + upload and Queue buttons stay disabled and the bounds
    /// warning is shown.
    /// </summary>
    private readonly bool _sourcePlacementValid;
    /// <summary>
    /// Profile whose values the controls show. Null means an unsaved new profile: SetDirty then
    /// shows "Not saved yet" and disables Delete, and SaveProfileAsync adds a fresh profile to the
    /// list.
    /// </summary>
    private PrinterProfile? _editing;
    /// <summary>
    /// Bound to ProfileList and always written to the store as a whole list, never one profile at a
    /// time.
    /// </summary>
    private readonly ObservableCollection<PrinterProfile> _profiles = [];
    private readonly PrinterProfileStore _store = new();
    private readonly SlicerHandoff _handoff = new();
    private readonly CommandLineSlicer _commandLineSlicer = new();
    private readonly SlicerDiscoveryService _slicerDiscovery = new();
    private readonly PrinterDiscoveryService _printerDiscovery = new();
    private readonly PrintQueueStore _queueStore = new();
    /// <summary>
    /// Queue loaded from its store on Loaded; Queue_Click appends jobs and rewrites the whole
    /// collection.
    /// </summary>
    private readonly ObservableCollection<PrintQueueJob> _queue = [];
    /// <summary>
    /// Working copies of the edited profile's spools shown in SpoolsGrid; they reach the profile
    /// only through TryReadCapabilities on save.
    /// </summary>
    private readonly ObservableCollection<FilamentSpoolProfile> _spools = [];
    /// <summary>
    /// One row per model path, used for the model list and its thumbnails.
    /// </summary>
    private readonly List<SendModelRow> _modelRows;
    /// <summary>
    /// One editor per tool number from 1 to the selected tool count, replaced as a whole by
    /// RebuildToolAssignments.
    /// </summary>
    private readonly ObservableCollection<ToolAssignmentEditor> _toolAssignments = [];
    private static readonly System.Windows.Media.Brush ReadyBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 213, 152));

    /// <summary>
    /// Set while code writes into controls, so change handlers that would mark the profile as
    /// having unsaved edits skip that step.
    /// </summary>
    private bool _suppressDirty;
    /// <summary>
    /// Cancellation source of the operation running in RunBusyAsync; null when nothing is running.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Set while tool count and spools are loaded, so ToolCountBox_SelectionChanged does not
    /// rebuild editors from the previous profile's assignments.
    /// </summary>
    private bool _loadingCapabilities;
    /// <summary>
    /// Name last written into ProfileNameBox automatically, so a later slicer change can replace it
    /// without overwriting a name the user typed.
    /// </summary>
    private string? _lastAutoFilledSlicerName;
    /// <summary>
    /// Set while a loaded profile's slicer is selected, so the slicer handler keeps the profile's
    /// saved executable paths and does not mark it dirty.
    /// </summary>
    private bool _loadingProfile;

    /// <summary>
    /// Paths the handoff launched, filled only after a successful Open, for the caller to read once
    /// DialogResult is true.
    /// </summary>
    internal IReadOnlyList<string> HandedOffPaths { get; private set; } = [];
    /// <summary>
    /// Saved profile used for the successful handoff; stays null when the window closes without
    /// opening.
    /// </summary>
    internal PrinterProfile? HandedOffProfile { get; private set; }

    /// <summary>
    /// Single-model form that delegates to the list constructor.
    /// </summary>
    public PrinterProfilesWindow(string modelPath) : this([modelPath])
    {
    }

    public PrinterProfilesWindow(
        IEnumerable<string> modelPaths,
        IReadOnlyDictionary<string, SlicerModelPlacement>? modelPlacements = null,
        bool sourcePlacementValid = true)
    {
        // Drops blank entries and case-insensitive duplicates, keeping first occurrence order; for
        // example ["a.stl", "A.STL", " "] becomes ["a.stl"].
        _modelPaths = [.. modelPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase)];
        // Throws before InitializeComponent, so no window is built when nothing is left to send.
        if (_modelPaths.Count == 0) throw new ArgumentException("Select at least one model.", nameof(modelPaths));
        // A missing placement map becomes an empty case-insensitive dictionary, so the handoff
        // always receives a map.
        _modelPlacements = modelPlacements ?? new Dictionary<string, SlicerModelPlacement>(StringComparer.OrdinalIgnoreCase);
        _modelPath = _modelPaths[0];
        _sourcePlacementValid = sourcePlacementValid;
        InitializeComponent();
        ModelLibrary.App.Native.WindowChrome.ApplyDarkTitleBar(this);
        _modelRows = [.. _modelPaths.Select(path => new SendModelRow(path))];
        SelectedModelsList.ItemsSource = _modelRows;
        // Copies from 1 to 10; selecting 1 makes CopyCount start at one.
        CopiesBox.ItemsSource = Enumerable.Range(1, 10).ToArray();
        CopiesBox.SelectedItem = 1;
        NozzleDiameterBox.ItemsSource = new[] { "0.2", "0.25", "0.3", "0.4", "0.5", "0.6", "0.8", "1.0" };
        // Tool counts 1 to 32, the same range that LoadMaterials clamps to and TryReadCapabilities
        // accepts.
        ToolCountBox.ItemsSource = Enumerable.Range(1, 32).ToArray();
        SpoolMaterialColumn.ItemsSource = new[] { "PLA", "PETG", "ABS", "ASA", "TPU", "Nylon", "PC", "PVA", "HIPS", "Other" };
        SpoolsGrid.ItemsSource = _spools;
        ToolAssignmentsList.ItemsSource = _toolAssignments;
        SourceBoundsWarningText.Visibility = sourcePlacementValid ? Visibility.Collapsed : Visibility.Visible;
        // Checked by default, but UpdateSelectedModelsUi below unchecks it when there is only one
        // model, so combining is the default only for several models.
        CombinePlateBox.IsChecked = true;
        UpdateHandoffHelp();
        UpdateSelectedModelsUi();
        ConnectionTypeBox.ItemsSource = Enum.GetValues<PrinterConnectionType>();
        ConnectionTypeBox.SelectedItem = PrinterConnectionType.None;
        // Opening in the desktop slicer needs every model file to exist; UpdateActionAvailability
        // repeats this check.
        OpenButton.IsEnabled = _modelPaths.All(File.Exists);
        UpdateSlicerUi();
        // Starts in the clean state; Loaded then either selects a stored profile or creates a new
        // one, and each of those resets the state again.
        SetDirty(false);
        // Loads profiles first and then the queue, and only then binds the list, so selecting the
        // default raises a single SelectionChanged. Thumbnails and slicer detection start without
        // being awaited, and each checks IsLoaded before touching the window.
        Loaded += async (_, _) =>
        {
            foreach (var profile in await _store.LoadAsync()) _profiles.Add(profile);
            foreach (var job in await _queueStore.LoadAsync()) _queue.Add(job);
            ProfileList.ItemsSource = _profiles;
            // Picks the profile flagged as default, or else the first one; when the list is empty
            // this is null and NewProfile below fills the form.
            ProfileList.SelectedItem = _profiles.FirstOrDefault(x => x.IsDefault) ?? _profiles.FirstOrDefault();
            if (_profiles.Count == 0) NewProfile();
            _ = LoadThumbnailsAsync();
            _ = DetectInstalledSlicersAsync();
        };
        // Cancels a running operation when the window closes; RunBusyAsync turns the cancellation
        // into its canceled message.
        Closed += (_, _) => _operationCts?.Cancel();
    }

    /// <summary>
    /// Copies the selected profile into every control. A null selection, as set by NewProfile,
    /// returns early and leaves the form as it is.
    /// </summary>
    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProfileList.SelectedItem is not PrinterProfile profile) return;
        // Each control write below can fire a TextChanged or SelectionChanged handler; suppression
        // keeps those from marking the profile dirty.
        _suppressDirty = true;
        _editing = profile;
        ProfileNameBox.Text = profile.Name;
        // Clearing the auto-fill memory means selecting the profile's slicer below can only
        // replace a blank name, never the profile's own name.
        _lastAutoFilledSlicerName = null;
        GuiExecutablePathBox.Text = profile.SlicerGuiExecutablePath;
        ExecutablePathBox.Text = profile.SlicerExecutablePath;
        ConfigPathBox.Text = profile.SlicerConfigPath;
        MachineProfileBox.Text = profile.MachineProfilePath;
        ProcessProfileBox.Text = profile.ProcessProfilePath;
        FilamentPathBox.Text = profile.FilamentConfigPath;
        ArgumentsBox.Text = profile.SlicerArgumentsTemplate;
        SnapmakerStableModeBox.IsChecked = profile.SnapmakerStableModeEnabled;
        DefaultBox.IsChecked = profile.IsDefault;
        SetDefaultButton.IsEnabled = !profile.IsDefault;
        ConnectionTypeBox.SelectedItem = profile.ConnectionType;
        HostAddressBox.Text = profile.HostAddress;
        ApiKeyBox.Password = profile.ApiKey;
        // Invariant "0.##" keeps at most two decimals and uses a dot; for example 235.5 becomes
        // "235.5" and 256 becomes "256". TryReadPositiveNumber later accepts this text in any
        // culture.
        BedWidthBox.Text = profile.BedWidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        BedDepthBox.Text = profile.BedDepthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        BuildHeightBox.Text = profile.BuildHeightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        NozzleDiameterBox.Text = profile.NozzleDiameterMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // Loads spools and tools before the slicer selection, under its own _loadingCapabilities
        // guard.
        LoadMaterials(profile);
        LiveMonitoringBox.IsChecked = profile.LiveMonitoringEnabled;
        NotificationsBox.IsChecked = profile.NotificationsEnabled;
        _loadingProfile = true;
        try
        {
            // Matches the stored slicer name against the item contents; an unknown or empty name
            // selects the last item in the list.
            SlicerNameBox.SelectedItem =
                SlicerNameBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Equals(x.Content, profile.SlicerName))
                ?? SlicerNameBox.Items[^1];
        }
        finally
        {
            _loadingProfile = false;
        }
        // Runs explicitly because selecting the same item again raises no SelectionChanged, and
        // the slicer panels still need to reflect this profile.
        UpdateSlicerUi();
        StatusText.Text = string.Empty;
        _suppressDirty = false;
        // Suppression ends before this call, and SetDirty(false) resets any dirty state that a
        // handler set during the load.
        SetDirty(false);
        // Opens the slicer settings when this profile's executables cannot be resolved.
        UpdateSlicerStatus(expandWhenNotReady: true);
        UpdateInstalledChipHighlight();
    }

    private void New_Click(object sender, RoutedEventArgs e) => NewProfile();

    /// <summary>
    /// Resets the form to defaults for an unsaved profile. Clearing _editing and the list selection
    /// makes SaveProfileAsync add a new profile; the SelectionChanged that the cleared selection
    /// raises returns early.
    /// </summary>
    private void NewProfile()
    {
        _suppressDirty = true; _editing = null; ProfileList.SelectedItem = null;
        ProfileNameBox.Clear(); GuiExecutablePathBox.Clear(); ExecutablePathBox.Clear(); ConfigPathBox.Clear(); MachineProfileBox.Text = string.Empty; ProcessProfileBox.Text = string.Empty; FilamentPathBox.Clear();
        // Prefills the arguments template that CommandLineSlicer provides for a fixed slicer name.
        ArgumentsBox.Text = CommandLineSlicer.DefaultTemplate("Bambu Studio");
        SnapmakerStableModeBox.IsChecked = true;
        // If the index changes, the slicer handler auto-fills the now-blank profile name and
        // detects executables; dirty marking stays suppressed here.
        SlicerNameBox.SelectedIndex = 0;
        UpdateSlicerUi();
        // The first profile ever created is proposed as the default.
        DefaultBox.IsChecked = _profiles.Count == 0;
        SetDefaultButton.IsEnabled = false;
        ConnectionTypeBox.SelectedItem = PrinterConnectionType.None; HostAddressBox.Clear(); ApiKeyBox.Clear();
        // Default build volume of 256 in each axis and a 0.4 nozzle, written as invariant text.
        BedWidthBox.Text = "256"; BedDepthBox.Text = "256"; BuildHeightBox.Text = "256"; NozzleDiameterBox.Text = "0.4";
        // With the guard set, setting ToolCountBox does not rebuild from the previous profile's
        // editors; the explicit rebuild leaves one tool with no spool.
        _loadingCapabilities = true;
        ToolCountBox.SelectedItem = 1; _spools.Clear(); RebuildToolAssignments(1, []);
        _loadingCapabilities = false;
        LiveMonitoringBox.IsChecked = true; NotificationsBox.IsChecked = true;
        StatusText.Text = string.Empty;
        // A new profile counts as unsaved right away, which enables Save and shows "Not saved
        // yet".
        _suppressDirty = false; SetDirty(true);
        UpdateSlicerStatus(expandWhenNotReady: true);
        UpdateInstalledChipHighlight();
        SlicerSettingsExpander.IsExpanded = true;
        ProfileNameBox.Focus();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // Picks the command-line executable, which is what UpdateActionAvailability checks for
        // slicing.
        var dialog = new OpenFileDialog { Title = "Select slicer executable", Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            ExecutablePathBox.Text = dialog.FileName;
            UpdateActionAvailability();
        }
    }

    private void BrowseGui_Click(object sender, RoutedEventArgs e)
    {
        // Picks the desktop executable, which the handoff resolver also considers.
        var dialog = new OpenFileDialog { Title = "Select desktop slicer executable", Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == true) GuiExecutablePathBox.Text = dialog.FileName;
    }

    private void BrowseConfig_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Select slicer configuration", Filter = "Slicer configuration (*.ini;*.config;*.json)|*.ini;*.config;*.json|All files (*.*)|*.*" };
        // Starts in the folder of the first profile file discovered for the current slicer, when
        // one exists.
        SetDiscoveredInitialDirectory(dialog);
        if (dialog.ShowDialog(this) == true) ConfigPathBox.Text = dialog.FileName;
    }

    private void BrowseMachineProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = CreateProfileDialog("Select machine profile");
        if (dialog.ShowDialog(this) == true) MachineProfileBox.Text = dialog.FileName;
    }

    private void BrowseProcessProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = CreateProfileDialog("Select process profile");
        if (dialog.ShowDialog(this) == true) ProcessProfileBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Shared by the machine-profile and process-profile browse buttons, with the same filter and
    /// starting folder.
    /// </summary>
    private OpenFileDialog CreateProfileDialog(string title)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = "Slicer profiles (*.ini;*.config;*.json)|*.ini;*.config;*.json|All files (*.*)|*.*" };
        SetDiscoveredInitialDirectory(dialog);
        return dialog;
    }

    private void BrowseFilament_Click(object sender, RoutedEventArgs e)
    {
        // Several files can be chosen; they are stored as one semicolon-joined string, for example
        // "a.json;b.json".
        var dialog = new OpenFileDialog { Title = "Select filament profile", Filter = "Filament profiles (*.json;*.ini)|*.json;*.ini|All files (*.*)|*.*", Multiselect = true };
        SetDiscoveredInitialDirectory(dialog);
        if (dialog.ShowDialog(this) == true) FilamentPathBox.Text = string.Join(';', dialog.FileNames);
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select network folder, USB drive, or export folder",
            Multiselect = false
        };
        // Starts from the current destination only when it names an existing folder.
        if (Directory.Exists(HostAddressBox.Text)) dialog.InitialDirectory = HostAddressBox.Text;
        if (dialog.ShowDialog(this) == true) HostAddressBox.Text = dialog.FolderName;
    }

    /// <summary>
    /// Replaces both executable boxes with the first detected paths, or with empty text when none
    /// is found, and counts the slicer's local profile files.
    /// </summary>
    private void Detect_Click(object sender, RoutedEventArgs e)
    {
        var slicer = SelectedSlicerName();
        var (cli, gui) = AutoDetectSlicerExecutables(slicer);
        var profiles = _slicerDiscovery.FindProfiles(slicer);
        UpdateActionAvailability();
        // The status only separates finding neither executable from finding at least one; the
        // profile count comes from discovery.
        StatusText.Text = cli.Length == 0 && gui.Length == 0
            ? $"No {slicer} executable was found in its standard install locations."
            : $"Detected a command-line executable, a desktop executable, and {profiles.Count:N0} local profile file(s).";
    }

    private void SlicerNameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while XAML is still loading, before the other controls exist.
        if (!IsInitialized) return;
        var slicer = SelectedSlicerName();
        // Fills the name only when it is blank or still the last auto-filled value. For example,
        // choosing slicer A sets "A", choosing B then sets "B", but a typed "Shop printer" stays.
        if (string.IsNullOrWhiteSpace(ProfileNameBox.Text) || ProfileNameBox.Text == _lastAutoFilledSlicerName)
        {
            ProfileNameBox.Text = slicer;
            _lastAutoFilledSlicerName = slicer;
        }
        // Outside a profile load, detection overwrites both executable boxes, even when they
        // already hold paths.
        if (!_loadingProfile) AutoDetectSlicerExecutables(slicer);
        if (!_suppressDirty && !_loadingProfile) SetDirty(true);
        UpdateSlicerUi();
        UpdateSlicerStatus(false);
        UpdateInstalledChipHighlight();
    }

    /// <summary>
    /// Shared text handler for setup fields: marks the profile unsaved unless code is writing the
    /// values, then refreshes the readiness badge.
    /// </summary>
    private void SetupField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        if (!_suppressDirty) SetDirty(true);
        UpdateSlicerStatus(false);
    }

    /// <summary>
    /// Three states: saved, new and unsaved, or existing with unsaved changes. Save is enabled only
    /// while dirty, and Delete only for a profile that already exists.
    /// </summary>
    private void SetDirty(bool dirty)
    {
        var isNew = _editing is null;
        SaveStateText.Text = !dirty ? "✓ All changes saved" : isNew ? "● Not saved yet" : "● Unsaved changes";
        SaveStateText.Foreground = dirty
            ? (System.Windows.Media.Brush)FindResource("WarnTextBrush")
            : (System.Windows.Media.Brush)FindResource("MutedBrush");
        SaveButton.IsEnabled = dirty;
        DeleteButton.IsEnabled = !isNew;
    }

    /// <summary>
    /// Asks SlicerProfileResolver to pick the handoff executable from a throwaway profile holding
    /// both trimmed paths. Any exception counts as not ready and returns an empty path;
    /// SaveProfileAsync runs the same resolution but shows the exception message.
    /// </summary>
    private bool TryResolveSlicerExecutable(out string executable)
    {
        try
        {
            executable = SlicerProfileResolver.ResolveHandoffExecutable(new PrinterProfile
            {
                SlicerGuiExecutablePath = GuiExecutablePathBox.Text.Trim(),
                SlicerExecutablePath = ExecutablePathBox.Text.Trim()
            });
            return true;
        }
        catch (Exception) { executable = string.Empty; return false; }
    }

    /// <summary>
    /// Updates the readiness badge and path text from the resolver result. Only a profile load or a
    /// new profile passes true, which opens the settings expander when setup is incomplete.
    /// </summary>
    private void UpdateSlicerStatus(bool expandWhenNotReady)
    {
        if (!IsInitialized) return;
        var ready = TryResolveSlicerExecutable(out var path);
        SlicerStatusBadge.Text = ready ? "✓ Ready" : "Needs setup";
        SlicerStatusBadge.Foreground = ready
            ? ReadyBrush
            : (System.Windows.Media.Brush)FindResource("WarnTextBrush");
        // When not ready, the message depends only on whether the desktop executable box is empty,
        // not on the command-line box.
        SlicerPathStatusText.Text = ready
            ? $"✓ Found {System.IO.Path.GetFileName(path)}"
            : string.IsNullOrWhiteSpace(GuiExecutablePathBox.Text)
                ? "No program chosen yet. Pick a slicer above, or use Browse to find its .exe."
                : "That file wasn't found. Use Browse to pick the slicer's .exe.";
        SlicerPathStatusText.Foreground = ready
            ? ReadyBrush
            : (System.Windows.Media.Brush)FindResource("WarnTextBrush");
        if (!ready && expandWhenNotReady) SlicerSettingsExpander.IsExpanded = true;
    }

    /// <summary>
    /// Generates thumbnails one after another for at most the first 8 models. A failure leaves that
    /// row without a thumbnail, and the loop stops once the window is no longer loaded.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        var thumbnails = new StlThumbnailService();
        foreach (var row in _modelRows.Take(8))
        {
            try
            {
                row.ThumbnailPath = await thumbnails.GenerateAsync(row.FilePath);
            }
            catch (Exception) { }
            // Stops further generation after the window has closed, since more rows would only
            // update a window that is gone.
            if (!IsLoaded) return;
        }
    }

    private async Task DetectInstalledSlicersAsync()
    {
        // Takes the slicer names from the combo box, leaving out empty contents, the "Other" entry
        // and one more fixed name.
        var names = SlicerNameBox.Items.OfType<ComboBoxItem>()
            .Select(item => item.Content?.ToString())
            .Where(name => !string.IsNullOrEmpty(name) && name != "Other" && name != "Infimech-orca")
            .Cast<string>()
            .ToList();
        // Runs the executable search on the thread pool so the UI stays responsive; the await
        // resumes on the UI thread before the panel is changed.
        var installed = await Task.Run(() => names.Where(name => _slicerDiscovery.FindGuiExecutables(name).Count > 0).ToList());
        // The window may have closed while the search ran.
        if (!IsLoaded) return;
        InstalledSlicersPanel.Children.Clear();
        foreach (var name in installed)
        {
            // DataContext holds the slicer name so UpdateInstalledChipHighlight can compare it
            // with the current selection.
            var chip = new Button
            {
                Style = (Style)FindResource("ChipButtonStyle"),
                Content = "✓  " + name,
                DataContext = name,
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Use " + name
            };
            // Selecting the matching combo item runs the full slicer-change path: name auto-fill,
            // executable detection and marking the profile dirty.
            chip.Click += (_, _) =>
            {
                var match = SlicerNameBox.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(x => Equals(x.Content, name));
                if (match is not null) SlicerNameBox.SelectedItem = match;
            };
            InstalledSlicersPanel.Children.Add(chip);
        }
        InstalledSlicersSection.Visibility = installed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateInstalledChipHighlight();
    }

    /// <summary>
    /// Sets each chip's Tag to true only for the chip whose name equals the selected slicer.
    /// </summary>
    private void UpdateInstalledChipHighlight()
    {
        var current = SelectedSlicerName();
        foreach (var child in InstalledSlicersPanel.Children.OfType<Button>())
            child.Tag = Equals(child.DataContext, current);
    }

    /// <summary>
    /// Takes the first command-line and desktop executable found for the slicer, or an empty string
    /// for each. It always writes both boxes, so a slicer with nothing installed clears any earlier
    /// paths.
    /// </summary>
    private (string Executable, string GuiExecutable) AutoDetectSlicerExecutables(string slicer)
    {
        var executable = _slicerDiscovery.FindExecutables(slicer).FirstOrDefault() ?? string.Empty;
        var guiExecutable = _slicerDiscovery.FindGuiExecutables(slicer).FirstOrDefault() ?? string.Empty;
        ExecutablePathBox.Text = executable;
        GuiExecutablePathBox.Text = guiExecutable;
        return (executable, guiExecutable);
    }

    /// <summary>
    /// Rebuilds slicer-dependent UI. The filament panel shows only for the eight names listed, the
    /// advanced arguments panel shows for slicers that use the custom adapter, and the config label
    /// text is picked per name. Discovered profile files feed both the machine and process boxes.
    /// Help, model summary and button state are then refreshed in turn.
    /// </summary>
    private void UpdateSlicerUi()
    {
        var slicer = SelectedSlicerName();
        SnapmakerStableModePanel.Visibility = Visibility.Collapsed;
        FilamentPanel.Visibility = slicer is "Bambu Studio" or "Flash Studio" or "OrcaSlicer" or "Creality Print" or "Snapmaker Orca" or "Anycubic Slicer Next" or "Elegoo Slicer" or "QIDI Slicer"
            ? Visibility.Visible : Visibility.Collapsed;
        AdvancedArgumentsPanel.Visibility = RequiresCustomArguments(slicer) ? Visibility.Visible : Visibility.Collapsed;
        ConfigLabel.Text = slicer switch
        {
            "PrusaSlicer" => "Additional PrusaSlicer settings (optional; separate paths with semicolons)",
            "QIDI Slicer" or "OrcaSlicer" or "Bambu Studio" or "Flash Studio" or "Creality Print" or "Snapmaker Orca" or "Anycubic Slicer Next" or "Elegoo Slicer" => "Additional machine/process settings (optional; separate paths with semicolons)",
            "Ultimaker Cura" => "Additional Cura settings (optional)",
            "Snapmaker Luban" => "Additional LunarSlicer definitions (optional; separate paths with semicolons)",
            _ => "Additional slicer settings (optional; separate paths with semicolons)"
        };
        // The same discovered list backs both combo boxes; the user picks which file is the
        // machine profile and which is the process profile.
        var profiles = _slicerDiscovery.FindProfiles(slicer);
        MachineProfileBox.ItemsSource = profiles;
        ProcessProfileBox.ItemsSource = profiles;
        UpdateHandoffHelp();
        UpdateSelectedModelsUi();
        UpdateActionAvailability();
    }

    private void SnapmakerStableMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateSlicerUi();
    }

    private void ExecutablePathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateActionAvailability();
    }

    private void ArgumentsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateActionAvailability();
    }

    /// <summary>
    /// Decides which actions are enabled. Slicing needs exactly one model and one copy, an existing
    /// command-line executable, and an arguments template when the slicer uses the custom adapter.
    /// Upload needs a connection type other than None and valid placement; Slice + upload and Queue
    /// need all of these together.
    /// </summary>
    private void UpdateActionAvailability()
    {
        if (!IsInitialized) return;
        var singleModel = _modelPaths.Count == 1 && CopyCount == 1;
        var slicer = SelectedSlicerName();
        var customAdapter = RequiresCustomArguments(slicer);
        // Only the command-line box is checked here; the desktop executable does not enable
        // slicing.
        var executableFound = File.Exists(ExecutablePathBox.Text.Trim());
        var argumentsConfigured = !customAdapter || !string.IsNullOrWhiteSpace(ArgumentsBox.Text);
        var canSlice = singleModel && executableFound && argumentsConfigured;
        SliceButton.IsEnabled = canSlice;
        var exportSelected = ConnectionTypeBox.SelectedItem is PrinterConnectionType type && type != PrinterConnectionType.None;
        // Test stays enabled for every connection type, because Test_Click also checks the slicer
        // executable when the type is None.
        TestButton.IsEnabled = true;
        UploadButton.IsEnabled = exportSelected && _sourcePlacementValid;
        SliceUploadButton.IsEnabled = exportSelected && canSlice && _sourcePlacementValid;
        QueueButton.IsEnabled = exportSelected && canSlice && _sourcePlacementValid;
        // Reports only the first failing condition, in this order: model and copy count,
        // executable, arguments. Two models with no executable, for example, show only the
        // one-model message. Null means slicing is possible.
        var blocker = !singleModel
            ? "Automatic slicing accepts one model and one copy at a time."
            : !executableFound
            ? "Choose a command-line slicer executable in Automatic Slicing (Advanced)."
            : !argumentsConfigured
                ? $"Automatic slicing is not configured for {slicer}. Expand Automatic Slicing (Advanced) and enter its command arguments." : null;
        SliceButton.ToolTip = blocker;
        SliceUploadButton.ToolTip = blocker;
        QueueButton.ToolTip = blocker;
        AutomaticActionWarningText.Text = blocker ?? string.Empty;
        AutomaticActionWarningText.Visibility = blocker == null ? Visibility.Collapsed : Visibility.Visible;
        // Clears a leftover status message with this exact text once the availability check has
        // run again.
        if (StatusText.Text == "Enter an arguments template for this custom slicer.") StatusText.Text = string.Empty;
        AutomaticSlicingHelpText.Text = singleModel
            ? slicer == "Snapmaker Orca"
                ? "Runs Snapmaker Orca in a separate headless process so preview failures cannot discard completed slicing. Exported machine and process profiles are required for STL files."
                : slicer == "Creality Print"
                    ? "Uses Creality Print's built-in Orca-style command-line slicer. Exported machine and process profiles are required for STL files."
                    : slicer == "Snapmaker Luban"
                        ? "Uses the LunarSlicer engine bundled with Snapmaker Luban. Select its machine-definition JSON before slicing."
                        : customAdapter
                            ? $"Optional: {slicer} does not have a built-in automatic-slicing adapter. Enter its command-line arguments below to enable Slice and Queue actions. Desktop handoff does not require this."
                            : "Optional command-line integration. Desktop handoff above does not require these settings."
            : "Automatic slicing accepts one model and one copy. Use Open in Desktop Slicer to send multiple models or copies as separate jobs.";
        // Rechecks on every refresh, so files that were moved or deleted after the window opened
        // disable Open.
        OpenButton.IsEnabled = _modelPaths.All(File.Exists);
    }

    /// <summary>
    /// A slicer needs a user-written arguments template exactly when the adapter factory returns
    /// the custom adapter for its name.
    /// </summary>
    private static bool RequiresCustomArguments(string slicer) =>
        SlicerAdapterFactory.Create(slicer) is CustomSlicerAdapter;

    /// <summary>
    /// Falls back to one copy when nothing is selected.
    /// </summary>
    private int CopyCount => CopiesBox.SelectedItem is int count ? count : 1;

    /// <summary>
    /// Repeats each path CopyCount times, keeping model order; for example [a, b] with 2 copies
    /// becomes [a, a, b, b]. Open and Queue use this list.
    /// </summary>
    private IReadOnlyList<string> ExpandedModelPaths() =>
        _modelPaths.SelectMany(path => Enumerable.Repeat(path, CopyCount)).ToArray();

    private void CopiesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Copy count changes the summary text and whether slicing is allowed.
        if (!IsInitialized) return;
        UpdateSelectedModelsUi();
        UpdateActionAvailability();
    }

    private void CombinePlateBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateSelectedModelsUi();
        UpdateActionAvailability();
    }

    /// <summary>
    /// The help text shows only for one specific slicer name; the text is set either way.
    /// </summary>
    private void UpdateHandoffHelp()
    {
        HandoffHelpText.Visibility = SelectedSlicerName() == "Snapmaker Orca" ? Visibility.Visible : Visibility.Collapsed;
        HandoffHelpText.Text = SelectedSlicerName() == "Snapmaker Orca"
            ? "Creates a separate temporary safe 3MF for each model, preserving standard colors and textures while removing foreign machine, plate, embedded G-code, and process metadata. Select U1 and verify each model's color-to-T1–T4 mapping."
            : "Creates a temporary safe import for each model. Standard colors and textures are preserved while foreign machine, process, plate, embedded G-code, and tool assignments are removed.";
    }

    private bool CombineOntoOnePlate => CombinePlateBox.IsChecked == true;

    /// <summary>
    /// Updates the model summary and the Open button label. itemCount is models times copies; for
    /// example 3 models with 2 copies give 6, shown as one combined plate or as 6 separate jobs. A
    /// single model with one copy reads "Open in" plus the slicer name.
    /// </summary>
    private void UpdateSelectedModelsUi()
    {
        var multiple = _modelPaths.Count > 1;
        CombinePlateBox.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
        CombinePlateBox.IsEnabled = multiple;
        // A single model cannot be combined, so the box is forced off and CombineOntoOnePlate
        // stays false.
        if (!multiple) CombinePlateBox.IsChecked = false;
        var slicer = SelectedSlicerName();
        // The catch-all entry is shown to the user as the generic word "slicer".
        var slicerName = slicer == "Other" ? "slicer" : slicer;
        var itemCount = _modelPaths.Count * CopyCount;
        if (CombineOntoOnePlate)
        {
            SelectedModelsText.Text = $"{_modelPaths.Count:N0} selected models · {CopyCount:N0} cop{(CopyCount == 1 ? "y each" : "ies each")} · combined onto one plate";
            OpenButtonLabel.Text = $"Open {itemCount:N0} models as one plate in {slicerName}";
        }
        else
        {
            SelectedModelsText.Text = _modelPaths.Count == 1
                ? $"1 selected model · {CopyCount} cop{(CopyCount == 1 ? "y" : "ies")}"
                : $"{_modelPaths.Count:N0} selected models · {CopyCount:N0} cop{(CopyCount == 1 ? "y each" : "ies each")} · {itemCount:N0} separate jobs";
            OpenButtonLabel.Text = itemCount == 1
                ? $"Open in {slicerName}"
                : $"Open {itemCount:N0} items separately in {slicerName}";
        }
    }

    /// <summary>
    /// Returns "Other" when no ComboBoxItem is selected, so a missing selection behaves like the
    /// catch-all entry everywhere.
    /// </summary>
    private string SelectedSlicerName() =>
        (SlicerNameBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";

    /// <summary>
    /// Uses the folder of the first discovered profile file; with none, the dialog keeps its
    /// default folder.
    /// </summary>
    private void SetDiscoveredInitialDirectory(OpenFileDialog dialog)
    {
        var directory = _slicerDiscovery.FindProfiles(SelectedSlicerName()).FirstOrDefault();
        if (directory is not null) dialog.InitialDirectory = Path.GetDirectoryName(directory);
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveProfileAsync();

    /// <summary>
    /// Validates in order: profile name, then executable resolution, then capabilities. Any failure
    /// shows a status message and returns false before the profile is modified. On success every
    /// field is copied from the controls, the whole list is saved, and true tells the calling
    /// action it may proceed.
    /// </summary>
    private async Task<bool> SaveProfileAsync()
    {
        var name = ProfileNameBox.Text.Trim();
        var executable = ExecutablePathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Give this slicer a label.";
            SlicerSettingsExpander.IsExpanded = true;
            return false;
        }
        var slicer = SelectedSlicerName();
        try
        {
            // The resolver throws when neither box gives a usable executable; its message becomes
            // the status text.
            SlicerProfileResolver.ResolveHandoffExecutable(new PrinterProfile
            {
                SlicerGuiExecutablePath = GuiExecutablePathBox.Text.Trim(),
                SlicerExecutablePath = executable
            });
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            SlicerSettingsExpander.IsExpanded = true;
            return false;
        }
        // Writes into the existing object in place, so the list and the queue's profile Id keep
        // pointing at the same profile.
        var profile = _editing ?? new PrinterProfile();
        if (!TryReadCapabilities(out var width, out var depth, out var height, out var nozzle, out var tools, out var spools, out var assignments, out var capabilityError))
        {
            StatusText.Text = capabilityError; return false;
        }
        profile.Name = name; profile.SlicerName = slicer;
        profile.SlicerGuiExecutablePath = GuiExecutablePathBox.Text.Trim();
        profile.SlicerExecutablePath = executable;
        profile.SlicerConfigPath = ConfigPathBox.Text.Trim();
        profile.MachineProfilePath = MachineProfileBox.Text.Trim(); profile.ProcessProfilePath = ProcessProfileBox.Text.Trim();
        profile.FilamentConfigPath = FilamentPathBox.Text.Trim(); profile.SlicerArgumentsTemplate = ArgumentsBox.Text.Trim();
        profile.SnapmakerStableModeEnabled = SnapmakerStableModeBox.IsChecked == true;
        // Handoff mode has no control in this window and is always stored as Automatic.
        profile.HandoffMode = SlicerHandoffMode.Automatic;
        profile.ConnectionType = ConnectionTypeBox.SelectedItem is PrinterConnectionType selected ? selected : PrinterConnectionType.None;
        profile.HostAddress = HostAddressBox.Text.Trim();
        profile.ApiKey = ApiKeyBox.Password;
        profile.BedWidthMm = width; profile.BedDepthMm = depth; profile.BuildHeightMm = height; profile.NozzleDiameterMm = nozzle;
        profile.ToolCount = tools; profile.FilamentSpools = spools; profile.ToolAssignments = assignments;
        profile.LiveMonitoringEnabled = LiveMonitoringBox.IsChecked == true; profile.NotificationsEnabled = NotificationsBox.IsChecked == true;
        profile.IsDefault = DefaultBox.IsChecked == true;
        // Keeps a single default: checking the box here clears the flag on every other profile,
        // compared by Id.
        if (profile.IsDefault)
            foreach (var other in _profiles.Where(x => x.Id != profile.Id)) other.IsDefault = false;
        // A new profile joins the list before the save, so it is written along with the rest.
        if (_editing is null) _profiles.Add(profile);
        _editing = profile;
        await _store.SaveAsync(_profiles);
        // Profiles are changed in place, so the list must re-read its items to show new names and
        // default flags.
        ProfileList.Items.Refresh();
        // For a new profile this changes the selection and reloads the controls from the saved
        // object; for an existing one the selection is unchanged and no reload happens.
        ProfileList.SelectedItem = profile;
        SetDefaultButton.IsEnabled = !profile.IsDefault;
        StatusText.Text = string.Empty;
        SetDirty(false);
        return true;
    }

    /// <summary>
    /// Makes the selected profile the only default, by reference, and saves the list. Values still
    /// unsaved in the controls are not read, so they stay unsaved.
    /// </summary>
    private async void SetDefault_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileList.SelectedItem is not PrinterProfile profile) return;
        foreach (var candidate in _profiles) candidate.IsDefault = ReferenceEquals(candidate, profile);
        // Checks the default box without marking the form dirty, since the flag has already been
        // saved.
        _suppressDirty = true; DefaultBox.IsChecked = true; _suppressDirty = false;
        await _store.SaveAsync(_profiles);
        ProfileList.Items.Refresh();
        SetDefaultButton.IsEnabled = false;
        StatusText.Text = $"{profile.Name} is now your default. The main window's button opens {SlicerHandoff.SlicerLabel(profile)} directly; use its arrow to come back here.";
    }

    /// <summary>
    /// Asks for confirmation, removes the profile, saves the remaining list and then resets to a
    /// blank new profile, which counts as unsaved.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileList.SelectedItem is not PrinterProfile profile) return;
        if (MessageBox.Show(this, $"Delete printer profile '{profile.Name}'?", "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _profiles.Remove(profile);
        await _store.SaveAsync(_profiles);
        NewProfile();
    }

    /// <summary>
    /// Saves first, then disables the whole window while SlicerHandoff opens the expanded paths.
    /// The callbacks ask the user to confirm color remapping and oversized models, and pass
    /// progress text to the status line. A false result means the user declined a prompt.
    /// </summary>
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!await SaveProfileAsync()) return;
        try
        {
            IsEnabled = false;
            OpenButtonLabel.Text = $"Opening in {SelectedSlicerName()}…";
            if (!await _handoff.OpenAsync(
                _editing!,
                ExpandedModelPaths(),
                _modelPlacements,
                CombineOntoOnePlate,
                colors => MessageBox.Show(
                    this,
                    SlicerHandoff.ManyColorsMessage(colors),
                    "Remap colors to T1–T4",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes,
                text => StatusText.Text = text,
                bed => MessageBox.Show(
                    this,
                    SlicerHandoff.TooBigForBedMessage(_editing!, bed),
                    "Too big for the bed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)) {
                // Restores the window and the Open label after a decline, so the user can adjust
                // and try again.
                IsEnabled = true;
                UpdateSelectedModelsUi();
                StatusText.Text = "Slicer handoff canceled. Adjust the selection or continue and remap colors in Snapmaker Orca.";
                return;
            }
            // Recorded before closing so the caller can read which profile and files were used.
            HandedOffProfile = _editing;
            HandedOffPaths = _handoff.LaunchedPaths;
            OpenButtonLabel.Text = "Opened ✓";
            // Short pause so the "Opened" label is visible before the window closes.
            await System.Threading.Tasks.Task.Delay(350);
            // Setting DialogResult closes a window opened with ShowDialog and reports success to
            // the caller.
            DialogResult = true;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; IsEnabled = true; UpdateSelectedModelsUi(); }
    }

    /// <summary>
    /// Shows or hides connection panels and relabels the fields for the selected type. None hides
    /// the network panel; FileTransfer hides credentials and shows folder browsing. FileTransfer
    /// and the local-print-file type also hide and uncheck the start-after-upload option, so no
    /// print start is requested for them.
    /// </summary>
    private void ConnectionTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var type = ConnectionTypeBox.SelectedItem is PrinterConnectionType selected ? selected : PrinterConnectionType.None;
        var enabled = type != PrinterConnectionType.None;
        var fileOnly = type == PrinterConnectionType.FileTransfer;
        var localFile = type == PrinterConnectionType.BambuLan;
        NetworkPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        CredentialPanel.Visibility = fileOnly ? Visibility.Collapsed : Visibility.Visible;
        BrowseDestinationButton.Visibility = fileOnly ? Visibility.Visible : Visibility.Collapsed;
        StartAfterUploadBox.Visibility = fileOnly || localFile
            ? Visibility.Collapsed : Visibility.Visible;
        if (fileOnly || localFile)
            StartAfterUploadBox.IsChecked = false;
        ConnectionAddressLabel.Text = type switch
        {
            PrinterConnectionType.BambuLan => "Bambu printer LAN IP address",
            PrinterConnectionType.SnapmakerLuban => "Snapmaker printer LAN IP address",
            PrinterConnectionType.FileTransfer => "Network folder / USB export destination",
            PrinterConnectionType.PrusaConnect => "Prusa Connect address",
            _ => "Printer/server address"
        };
        CredentialLabel.Text = type switch
        {
            PrinterConnectionType.BambuLan => "LAN access code",
            PrinterConnectionType.SnapmakerLuban => "Pairing token",
            _ => "API key"
        };
        ConnectionHelpText.Text = type switch
        {
            PrinterConnectionType.OctoPrint => "Use the local printer address and the API key shown in PrusaLink settings.",
            PrinterConnectionType.PrusaConnect => "Use the printer-specific API key from Prusa Connect Settings > API keys.",
            PrinterConnectionType.BambuLan => "Uploads through the printer's local FTPS service. Enable LAN mode and start the uploaded job from the printer or Bambu Studio.",
            PrinterConnectionType.SnapmakerLuban => "Snapmaker 2.0/A150/A250/A350: leave the token blank, press Test Connection, then approve pairing on the touchscreen. Port 8080 is added automatically. For Snapmaker U1, select Moonraker.",
            PrinterConnectionType.FileTransfer => "Files are copied atomically to this drive, UNC share, or folder. The destination must already exist.",
            _ => string.Empty
        };
        HostAddressBox.ToolTip = type switch
        {
            PrinterConnectionType.BambuLan => "For example: 192.168.1.50",
            PrinterConnectionType.SnapmakerLuban => "For example: 192.168.1.60",
            PrinterConnectionType.FileTransfer => "For example: E:\\ or \\\\print-server\\jobs",
            _ => "For example: http://192.168.1.50"
        };
        // Prefills the service address for this type only when the box is empty, so an address the
        // user typed is kept.
        if (type == PrinterConnectionType.PrusaConnect &&
            string.IsNullOrWhiteSpace(HostAddressBox.Text))
        {
            HostAddressBox.Text = "https://connect.prusa3d.com";
        }
        TestButton.IsEnabled = true;
        // These plain enable states are overridden by the UpdateActionAvailability call at the
        // end, which adds the placement and slicing conditions.
        UploadButton.IsEnabled = enabled;
        SliceUploadButton.IsEnabled = enabled;
        // File transfer exports the library models directly, so the button text counts models;
        // other types upload an existing sliced file.
        UploadButton.Content = fileOnly
            ? _modelPaths.Count == 1 ? "Export selected model" : $"Export {_modelPaths.Count:N0} models"
            : "Upload file";
        SliceUploadButton.Content = fileOnly ? "Slice + export" : "Slice + upload";
        UploadButton.ToolTip = fileOnly
            ? "Copy the model(s) selected in the library directly to this folder or USB drive."
            : "Choose an existing sliced print file and upload it to the printer.";
        PrinterActionsHelpText.Text = fileOnly
            ? "Export copies the model(s) already selected in the library. Slice + Export creates print-ready G-code first."
            : "Upload an existing sliced print file, or slice the selected model and upload it in one step.";
        UpdateActionAvailability();
    }

    /// <summary>
    /// Slices the single model to a G-code path the user chooses, then analyzes and preflights the
    /// result without asking the printer for its status. A preflight failure shows as an error, and
    /// the file already written is left in place.
    /// </summary>
    private async void Slice_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the button's one-model, one-copy rule, in case the click arrives while the
        // button state is out of date.
        if (_modelPaths.Count != 1 || CopyCount != 1)
        {
            StatusText.Text = "Automatic slicing accepts one model and one copy. Open the selected items in the desktop slicer instead.";
            return;
        }
        if (!await SaveProfileAsync()) return;
        var dialog = new SaveFileDialog
        {
            Title = "Save sliced G-code",
            FileName = Path.GetFileNameWithoutExtension(_modelPath) + ".gcode",
            Filter = "G-code files (*.gcode)|*.gcode|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        await RunBusyAsync("Slicing model...", async token =>
        {
            await _commandLineSlicer.SliceAsync(_editing!, _modelPath, dialog.FileName, token);
            await AnalyzeAndPreflightAsync(dialog.FileName, _editing!, token);
            return "G-code created: " + dialog.FileName;
        });
    }

    /// <summary>
    /// Slices into a fixed folder under local application data, preflights with a printer readiness
    /// check, then uploads. When start-after-upload is checked, the user confirms before any
    /// slicing begins.
    /// </summary>
    private async void SliceUpload_Click(object sender, RoutedEventArgs e)
    {
        if (_modelPaths.Count != 1 || CopyCount != 1)
        {
            StatusText.Text = "Automatic slicing and upload accepts one model and one copy. Open the selected items in the desktop slicer instead.";
            return;
        }
        // Works only with a real connection type; None does nothing.
        if (ConnectionTypeBox.SelectedItem is not PrinterConnectionType type || type == PrinterConnectionType.None) return;
        if (!await SaveProfileAsync()) return;
        var outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", "Sliced");
        var outputPath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(_modelPath) + ".gcode");
        var start = StartAfterUploadBox.IsChecked == true;
        if (start && MessageBox.Show(this, "Slice, upload, and start the physical printer immediately?", "Start print", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunBusyAsync("Slicing model...", async token =>
        {
            // Later steps use the path the slicer returns rather than the requested outputPath.
            var generatedPath = await _commandLineSlicer.SliceAsync(_editing!, _modelPath, outputPath, token);
            await AnalyzeAndPreflightAsync(generatedPath, _editing!, token, true);
            StatusText.Text = start ? "Uploading and starting print..." : "Uploading G-code...";
            await UploadWithProgressAsync(PrinterConnectorFactory.Create(type), generatedPath, start, token);
            return start ? "G-code uploaded; print start requested." : "G-code sliced and uploaded successfully.";
        });
    }

    /// <summary>
    /// Runs one cancellable operation and shows its progress. The operation's returned string
    /// becomes the final status; cancellation shows "Operation canceled." and any other exception
    /// shows its message. The progress bar starts indeterminate, and UploadWithProgressAsync
    /// switches it to percentage mode while a transfer runs.
    /// </summary>
    private async Task RunBusyAsync(string message, Func<CancellationToken, Task<string>> operation)
    {
        _operationCts?.Dispose();
        // The local copy lets the finally block dispose this exact source even if _operationCts is
        // replaced meanwhile.
        var operationCts = _operationCts = new CancellationTokenSource();
        try
        {
            StatusText.Text = message;
            CancelOperationButton.IsEnabled = true; CancelOperationButton.IsHitTestVisible = true;
            OperationProgressBar.IsIndeterminate = true;
            OperationProgressBar.Visibility = Visibility.Visible;
            StatusText.Text = await operation(operationCts.Token);
        }
        catch (OperationCanceledException) { StatusText.Text = "Operation canceled."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally
        {
            CancelOperationButton.IsEnabled = false;
            OperationProgressBar.IsIndeterminate = false;
            OperationProgressBar.Visibility = Visibility.Collapsed;
            // Clearing the source makes Cancel and the window's Closed handler do nothing once no
            // operation is running; a later operation that started meanwhile keeps its own.
            operationCts.Dispose(); if (_operationCts == operationCts) _operationCts = null;
        }
    }

    /// <summary>
    /// With connection type None, checks only that the desktop executable, or else the command-line
    /// executable, exists on disk. The pairing connection type obtains a token; other types run the
    /// connector's connection test. The window stays disabled while the test runs.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectionTypeBox.SelectedItem is not PrinterConnectionType type)
        {
            StatusText.Text = "Select a connection type first.";
            return;
        }
        if (type == PrinterConnectionType.None)
        {
            // The desktop executable takes precedence; the command-line path is used only when the
            // desktop box is blank.
            var executable = string.IsNullOrWhiteSpace(GuiExecutablePathBox.Text)
                ? ExecutablePathBox.Text.Trim()
                : GuiExecutablePathBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(executable))
                StatusText.Text = "Slicer test failed: select an installed desktop slicer executable.";
            else if (!File.Exists(executable))
                StatusText.Text = "Slicer test failed: the configured desktop slicer executable was not found.";
            else
                StatusText.Text = $"Slicer ready: {Path.GetFileName(executable)}";
            return;
        }
        try
        {
            StatusText.Text = type == PrinterConnectionType.SnapmakerLuban
                ? "Connecting... Approve the request on the Snapmaker touchscreen if prompted."
                : "Testing connection...";
            IsEnabled = false;
            if (type == PrinterConnectionType.SnapmakerLuban)
            {
                // Pairing returns a token that replaces the credential box. For a saved profile,
                // only its token and host are updated and the whole list is saved; other unsaved
                // control edits are not copied.
                var token = await new SnapmakerLubanConnector()
                    .ConnectAndGetTokenAsync(HostAddressBox.Text, ApiKeyBox.Password);
                ApiKeyBox.Password = token;
                if (_editing is not null)
                {
                    _editing.ApiKey = token;
                    _editing.HostAddress = HostAddressBox.Text.Trim();
                    await _store.SaveAsync(_profiles);
                    StatusText.Text = "Snapmaker paired successfully. The pairing token was saved.";
                }
                else
                {
                    StatusText.Text = "Snapmaker paired successfully. Save the profile to keep its pairing token.";
                }
                // Returning inside try still runs the finally block, so the window is re-enabled.
                return;
            }
            await PrinterConnectorFactory.Create(type)
                .TestConnectionAsync(HostAddressBox.Text, ApiKeyBox.Password);
            StatusText.Text = "Connection successful.";
        }
        catch (Exception ex) { StatusText.Text = "Connection failed: " + ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// FileTransfer copies each library model file in turn through the connector, checking for
    /// cancellation before each file. Other types ask for an existing sliced file, confirm a start
    /// request, preflight with a printer readiness check and then upload.
    /// </summary>
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectionTypeBox.SelectedItem is not PrinterConnectionType type || type == PrinterConnectionType.None) return;
        if (!await SaveProfileAsync()) return;
        if (type == PrinterConnectionType.FileTransfer)
        {
            if (_modelPaths.Count == 0)
            {
                StatusText.Text = "Select one or more models in the library before exporting.";
                return;
            }
            var destination = HostAddressBox.Text.Trim();
            // Set only after every file has been copied, so a canceled or failed export shows no
            // folder link.
            var exportCompleted = false;
            await RunBusyAsync(_modelPaths.Count == 1
                    ? "Exporting selected model..."
                    : $"Exporting {_modelPaths.Count:N0} selected models...",
                async token =>
            {
                var connector = PrinterConnectorFactory.Create(type);
                foreach (var path in _modelPaths)
                {
                    token.ThrowIfCancellationRequested();
                    await UploadWithProgressAsync(connector, path, false, token);
                }
                exportCompleted = true;
                return _modelPaths.Count == 1
                    ? "Exported " + Path.GetFileName(_modelPaths[0]) + " to " + destination
                    : $"Exported {_modelPaths.Count:N0} models to {destination}";
            });
            // Replaces the status text RunBusyAsync just set with the same message plus a
            // clickable folder link.
            if (exportCompleted) ShowExportSuccess(destination);
            return;
        }
        var localPrintFile = type == PrinterConnectionType.BambuLan;
        // The local-print-file type also accepts .3mf files; other types accept G-code variants
        // only.
        var dialog = new OpenFileDialog { Title = localPrintFile ? "Select sliced print file" : "Select sliced G-code", Filter = localPrintFile ? "Print files (*.3mf;*.gcode;*.gco;*.bgcode)|*.3mf;*.gcode;*.gco;*.bgcode|All files (*.*)|*.*" : "G-code files (*.gcode;*.gco;*.bgcode)|*.gcode;*.gco;*.bgcode|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        var start = StartAfterUploadBox.IsChecked == true;
        if (start && MessageBox.Show(this, "Upload this file and start the physical printer immediately?", "Start print", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunBusyAsync(start ? "Uploading and starting print..." : "Uploading print file...", async token =>
        {
            // The preflight runs before the upload, so a failed check stops the upload and shows
            // the preflight error.
            await AnalyzeAndPreflightAsync(dialog.FileName, _editing!, token, true);
            await UploadWithProgressAsync(PrinterConnectorFactory.Create(type), dialog.FileName, start, token);
            return start ? "Upload complete; print start requested." : "Print file uploaded successfully.";
        });
    }

    /// <summary>
    /// Rebuilds the status line as plain text followed by a hyperlink; clearing Inlines removes the
    /// text set earlier.
    /// </summary>
    private void ShowExportSuccess(string destination)
    {
        StatusText.Inlines.Clear();
        StatusText.Inlines.Add(new System.Windows.Documents.Run(
            _modelPaths.Count == 1
                ? "Exported " + Path.GetFileName(_modelPaths[0]) + " to "
                : $"Exported {_modelPaths.Count:N0} models to "));
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(destination))
        {
            Tag = destination,
            Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"),
            ToolTip = "Open this folder in Windows Explorer"
        };
        link.Click += ExportDestination_Click;
        StatusText.Inlines.Add(link);
    }

    private void ExportDestination_Click(object sender, RoutedEventArgs e)
    {
        // Reads the folder from the link's Tag; any other sender is ignored.
        if (sender is not System.Windows.Documents.Hyperlink { Tag: string destination }) return;
        // The folder may have disappeared since the export, for example when a drive is unplugged.
        if (!Directory.Exists(destination))
        {
            StatusText.Text = "The export folder is no longer available: " + destination;
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", destination)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the export folder: " + ex.Message;
        }
    }

    /// <summary>
    /// Analyzes the G-code, shows a summary and lists every preflight issue as "Severity: Message",
    /// one per line. With checkPrinter, it asks the printer for its status. A state containing
    /// "print", "pause" or "busy" in lower case counts as busy; for example "Printing" does, while
    /// "Ready" does not. If the preflight forbids printing it throws, and RunBusyAsync shows the
    /// message.
    /// </summary>
    private async Task<GCodeMetadata> AnalyzeAndPreflightAsync(string path, PrinterProfile profile, CancellationToken token, bool checkPrinter = false)
    {
        StatusText.Text = "Inspecting sliced job...";
        var metadata = await GCodeAnalyzer.AnalyzeAsync(path, token);
        GCodeMetadataText.Text = FormatMetadata(metadata, profile);
        var busy = false;
        if (checkPrinter && ConnectionTypeBox.SelectedItem is PrinterConnectionType type && type != PrinterConnectionType.None)
        {
            try
            {
                StatusText.Text = "Checking printer readiness...";
                var status = await PrinterConnectorFactory.Create(type).GetStatusAsync(HostAddressBox.Text, ApiKeyBox.Password, token);
                var state = status.State.ToLowerInvariant();
                busy = state.Contains("print") || state.Contains("pause") || state.Contains("busy");
            }
            catch (NotSupportedException) { }
        }
        var preflight = PrintPreflightService.Validate(profile, metadata, busy);
        PreflightText.Text = string.Join("\n", preflight.Issues.Select(issue => $"{issue.Severity}: {issue.Message}"));
        if (!preflight.CanPrint) throw new InvalidOperationException("Preflight failed. Correct the errors shown before uploading this job.");
        return metadata;
    }

    /// <summary>
    /// Switches the bar to determinate mode at 0 and uploads. Progress&lt;T&gt; created on the UI
    /// thread posts each report back to that thread, so the bar can be set from the callback.
    /// </summary>
    private async Task UploadWithProgressAsync(IPrinterConnector connector, string path, bool start, CancellationToken token)
    {
        OperationProgressBar.Value = 0;
        OperationProgressBar.IsIndeterminate = false;
        OperationProgressBar.Visibility = Visibility.Visible;
        var progress = new Progress<TransferProgress>(value => OperationProgressBar.Value = value.Percent);
        await connector.UploadGCodeWithProgressAsync(HostAddressBox.Text, ApiKeyBox.Password, path, start, progress, token);
    }

    /// <summary>
    /// Builds the one-line job summary. Time shows total hours then minutes and seconds, so 1 day 2
    /// h 5 min 9 s reads "26:05:09". Material prefers grams and otherwise converts length to
    /// metres, so 12500 mm reads "12.5 m". Size needs width and depth, with height defaulting to 0,
    /// and file size is in MiB, so 2,621,440 bytes reads "2.5 MB".
    /// </summary>
    private static string FormatMetadata(GCodeMetadata metadata, PrinterProfile profile)
    {
        var time = metadata.EstimatedPrintTime is { } estimated ? $"{(int)estimated.TotalHours:00}:{estimated:mm\\:ss}" : "unknown";
        var material = metadata.FilamentWeightGrams is double grams ? $"{grams:0.#} g"
            : metadata.FilamentLengthMm is double length ? $"{length / 1000:0.##} m" : "unknown";
        var size = metadata.WidthMm is not null && metadata.DepthMm is not null
            ? $"{metadata.WidthMm:0.#} × {metadata.DepthMm:0.#} × {metadata.MaxZ ?? 0:0.#} mm" : "unknown";
        // Cost is grams times the first active spool's cost per kilogram divided by 1000; for
        // example 50 g at 25 per kg gives 1.25. It is omitted when zero, which happens with no
        // weight, no active spool or a zero price.
        var cost = (metadata.FilamentWeightGrams ?? 0)
            * profile.FilamentSpools.Where(spool => spool.IsActive).Select(spool => spool.CostPerKilogram).FirstOrDefault() / 1000;
        return $"{Path.GetFileName(metadata.FilePath)} · {metadata.SizeBytes / 1024d / 1024d:0.##} MB · {size} · {time} · {material}"
            + $"{(metadata.LayerCount is int layers ? $" · {layers:N0} layers" : string.Empty)}"
            + $"{(metadata.LayerHeightMm is double layer ? $" · {layer:0.###} mm layers" : string.Empty)}"
            + $"{(metadata.NozzleTemperatureC is double nozzle ? $" · {nozzle:0.#}° nozzle" + (metadata.BedTemperatureC is double bed ? $"/{bed:0.#}° bed" : string.Empty) : string.Empty)}"
            + (cost > 0 ? $" · est. {cost:C}" : string.Empty);
    }

    /// <summary>
    /// Has no effect when no operation is running, because the source is null then.
    /// </summary>
    private void CancelOperation_Click(object sender, RoutedEventArgs e) => _operationCts?.Cancel();

    /// <summary>
    /// Adds one queue job per expanded path, all tied to the saved profile's Id, then rewrites the
    /// whole queue. For example, 2 models with 3 copies add 6 jobs.
    /// </summary>
    private async void Queue_Click(object sender, RoutedEventArgs e)
    {
        if (!await SaveProfileAsync()) return;
        foreach (var modelPath in ExpandedModelPaths())
        {
            _queue.Add(new PrintQueueJob
            {
                PrinterProfileId = _editing!.Id,
                ModelPath = modelPath
            });
        }
        await SaveQueueAsync();
        StatusText.Text = $"Added {ExpandedModelPaths().Count:N0} separate job(s) to the print queue.";
    }

    private Task SaveQueueAsync() => _queueStore.SaveAsync(_queue);

    /// <summary>
    /// Scans the local network, showing completed and total counts as it goes. The result list
    /// appears only when something was found; a single result is selected automatically, which
    /// fills host and type through DiscoveredPrinters_SelectionChanged.
    /// </summary>
    private async void DiscoverPrinters_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DiscoverPrintersButton.IsEnabled = false; StatusText.Text = "Scanning the local network for OctoPrint and Moonraker...";
            var progress = new Progress<(int Completed, int Total)>(value => StatusText.Text = $"Discovering printers... {value.Completed:N0}/{value.Total:N0}");
            var discovered = await _printerDiscovery.DiscoverAsync(progress);
            DiscoveredPrintersBox.ItemsSource = discovered; DiscoveredPrintersBox.Visibility = discovered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (discovered.Count == 1) DiscoveredPrintersBox.SelectedIndex = 0;
            StatusText.Text = discovered.Count == 0 ? "No OctoPrint or Moonraker services were discovered." : $"Found {discovered.Count:N0} printer service(s).";
        }
        catch (Exception ex) { StatusText.Text = "Discovery failed: " + ex.Message; }
        finally { DiscoverPrintersButton.IsEnabled = true; }
    }

    private void DiscoveredPrinters_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DiscoveredPrintersBox.SelectedItem is not DiscoveredPrinter printer) return;
        HostAddressBox.Text = printer.Address;
        // Setting the type runs ConnectionTypeBox_SelectionChanged, so panels and labels follow
        // the discovered printer.
        ConnectionTypeBox.SelectedItem = printer.Type;
    }

    /// <summary>
    /// Copies each stored spool into a new object, so edits in the grid do not change the stored
    /// profile until it is saved. The tool count is clamped to 1 to 32; for example 0 becomes 1 and
    /// 40 becomes 32.
    /// </summary>
    private void LoadMaterials(PrinterProfile profile)
    {
        _loadingCapabilities = true;
        _spools.Clear();
        foreach (var spool in profile.FilamentSpools)
            _spools.Add(new FilamentSpoolProfile
            {
                Id = spool.Id,
                Name = spool.Name,
                Material = spool.Material,
                ColorHex = spool.ColorHex,
                RemainingGrams = spool.RemainingGrams,
                CostPerKilogram = spool.CostPerKilogram,
                IsActive = spool.IsActive
            });
        ToolCountBox.SelectedItem = Math.Clamp(profile.ToolCount, 1, 32);
        RebuildToolAssignments(Math.Clamp(profile.ToolCount, 1, 32), profile.ToolAssignments);
        _loadingCapabilities = false;
    }

    private void ToolCountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the current assignments by tool number when the count changes. Tools above the new
        // count are dropped: lowering 4 tools to 2 loses tool 3's spool, and raising back to 4
        // leaves it empty.
        if (!_loadingCapabilities && ToolCountBox.SelectedItem is int count)
        {
            var existingAssignments = _toolAssignments
                .Where(editor => editor.SelectedSpool is not null)
                .Select(editor => new ToolSlotAssignment
                {
                    ToolNumber = editor.ToolNumber,
                    SpoolId = editor.SelectedSpool!.Id,
                }).ToArray();
            RebuildToolAssignments(count, existingAssignments);
        }
    }

    /// <summary>
    /// Creates editors for tools 1 through toolCount. Entries without a spool are ignored, the
    /// first entry wins when a tool number appears twice, and a spool Id missing from _spools
    /// leaves that tool unassigned. Every editor shares _spools, so newly added spools appear in
    /// each tool's choices.
    /// </summary>
    private void RebuildToolAssignments(int toolCount, IEnumerable<ToolSlotAssignment> assignments)
    {
        var chosen = assignments.Where(item => item.SpoolId is not null)
            .GroupBy(item => item.ToolNumber)
            .ToDictionary(group => group.Key, group => group.First().SpoolId);
        _toolAssignments.Clear();
        for (var tool = 1; tool <= toolCount; tool++)
        {
            chosen.TryGetValue(tool, out var spoolId);
            _toolAssignments.Add(new ToolAssignmentEditor(tool, _spools)
            {
                SelectedSpool = spoolId is null ? null : _spools.FirstOrDefault(spool => spool.Id == spoolId)
            });
        }
    }

    private void AddSpool_Click(object sender, RoutedEventArgs e)
    {
        // Commits any cell or row still being edited, so the new row does not interrupt an
        // unfinished edit.
        SpoolsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
        SpoolsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
        // Names new spools by count plus one, so two existing spools give "Spool 3"; that name can
        // repeat a renamed spool, which the save check then rejects.
        var spool = new FilamentSpoolProfile { Name = $"Spool {_spools.Count + 1}", Material = "PLA", ColorHex = "#FFFFFF", RemainingGrams = 1000, IsActive = true };
        _spools.Add(spool);
        SpoolsGrid.SelectedItem = spool;
        SpoolsGrid.ScrollIntoView(spool);
        // The first spool added to a single empty tool is assigned to it automatically. Rebuilding
        // replaces the editor, so the list shows a selection that the editor itself does not
        // announce.
        if (_spools.Count == 1 && _toolAssignments.Count == 1 && _toolAssignments[0].SelectedSpool is null)
        {
            _toolAssignments[0].SelectedSpool = spool;
            RebuildToolAssignments(1, [new ToolSlotAssignment { ToolNumber = 1, SpoolId = spool.Id }]);
        }
    }

    /// <summary>
    /// Clears every tool that used the removed spool, then rebuilds the editors from the remaining
    /// assignments so the list shows the cleared tools.
    /// </summary>
    private void RemoveSpool_Click(object sender, RoutedEventArgs e)
    {
        if (SpoolsGrid.SelectedItem is not FilamentSpoolProfile spool) return;
        foreach (var editor in _toolAssignments.Where(item => item.SelectedSpool?.Id == spool.Id)) editor.SelectedSpool = null;
        _spools.Remove(spool);
        // Falls back to one tool when no count is selected.
        var count = ToolCountBox.SelectedItem is int value ? value : 1;
        var assignments = _toolAssignments
            .Where(item => item.SelectedSpool is not null)
            .Select(item => new ToolSlotAssignment { ToolNumber = item.ToolNumber, SpoolId = item.SelectedSpool!.Id })
            .ToArray();
        RebuildToolAssignments(count, assignments);
    }

    /// <summary>
    /// Validates build volume, nozzle, tool count and spools, and produces cleaned copies for the
    /// profile. Out values are set first, so they are defined on every early return. Checks run in
    /// order and stop at the first failure with a message: volume, nozzle, tool range, duplicate
    /// spool names, then each spool's name, material, color and non-negative amounts.
    /// </summary>
    private bool TryReadCapabilities(out double width, out double depth, out double height, out double nozzle, out int tools, out List<FilamentSpoolProfile> spools, out List<ToolSlotAssignment> assignments, out string error)
    {
        width = depth = height = nozzle = 0; tools = 1;
        spools = [];
        assignments = [];
        error = string.Empty;
        // Commits pending grid edits so a value still being typed in a cell is validated and
        // saved.
        SpoolsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
        SpoolsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
        if (!TryReadPositiveNumber(BedWidthBox.Text, out width) || !TryReadPositiveNumber(BedDepthBox.Text, out depth) || !TryReadPositiveNumber(BuildHeightBox.Text, out height)) { error = "Enter positive width, depth, and height values for the build volume."; return false; }
        if (!TryReadPositiveNumber(NozzleDiameterBox.Text, out nozzle)) { error = "Select or enter a valid nozzle diameter."; return false; }
        if (ToolCountBox.SelectedItem is not int parsedCount || parsedCount is < 1 or > 32) { error = "Select the number of tools or AMS slots."; return false; }
        tools = parsedCount;
        // Compares trimmed names case-insensitively, so "PLA Red" and "pla red " count as
        // duplicates. Blank names are skipped here and rejected in the loop below.
        var duplicateName = _spools
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .GroupBy(item => item.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateName is not null)
        {
            error = $"Each spool needs a unique name. '{duplicateName}' is used more than once.";
            return false;
        }
        foreach (var spool in _spools)
        {
            var name = spool.Name?.Trim() ?? string.Empty;
            var material = spool.Material?.Trim() ?? string.Empty;
            var color = spool.ColorHex?.Trim() ?? string.Empty;
            if (name.Length == 0) { error = "Enter a name for every spool."; return false; }
            if (material.Length == 0) { error = $"Select or enter a material for '{name}'."; return false; }
            if (!IsHexColor(color)) { error = $"Enter the color for '{name}' as #RRGGBB, for example #FF0000."; return false; }
            if (spool.RemainingGrams < 0 || spool.CostPerKilogram < 0)
            { error = $"Remaining grams and cost cannot be negative for '{name}'."; return false; }
            // Stores trimmed text and upper-case colors; for example "#ff8800" becomes "#FF8800".
            spools.Add(new FilamentSpoolProfile { Id = spool.Id, Name = name, Material = material, ColorHex = color.ToUpperInvariant(), RemainingGrams = spool.RemainingGrams, CostPerKilogram = spool.CostPerKilogram, IsActive = spool.IsActive });
        }
        foreach (var editor in _toolAssignments.Where(item => item.SelectedSpool is not null))
        {
            // Assignments take material and color from the cleaned spool list, so each tool
            // records the values just validated.
            var spool = spools.First(item => item.Id == editor.SelectedSpool!.Id);
            assignments.Add(new ToolSlotAssignment
            {
                ToolNumber = editor.ToolNumber,
                SpoolId = spool.Id,
                Material = spool.Material,
                ColorHex = spool.ColorHex
            });
        }
        return true;
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, and only accepts values
    /// above zero. Under a culture with a comma decimal separator, "0,4" parses at the first
    /// attempt and "0.4" at the second; "0" and "-1" are rejected.
    /// </summary>
    private static bool TryReadPositiveNumber(string value, out double number) =>
        (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number)
         || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
        && number > 0;

    /// <summary>
    /// Requires '#' followed by exactly six hex digits in either case; "#FFF" and "FF0000" are
    /// rejected.
    /// </summary>
    private static bool IsHexColor(string value) =>
        value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// List row for one model; raising PropertyChanged lets a thumbnail appear when its background
    /// generation finishes.
    /// </summary>
    private sealed class SendModelRow(string filePath) : System.ComponentModel.INotifyPropertyChanged
    {
        private string? _thumbnailPath;
        public string FilePath { get; } = filePath;
        public string Name { get; } = System.IO.Path.GetFileName(filePath);
        public string? ThumbnailPath
        {
            get => _thumbnailPath;
            set { _thumbnailPath = value; PropertyChanged?.Invoke(this, new(nameof(ThumbnailPath))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Per-tool row offering the shared spool collection. SelectedSpool raises no change
    /// notification, so the code rebuilds editors whenever a selection must be shown.
    /// </summary>
    private sealed class ToolAssignmentEditor(int toolNumber, ObservableCollection<FilamentSpoolProfile> availableSpools)
    {
        public int ToolNumber { get; } = toolNumber;
        public string ToolLabel => $"Tool {ToolNumber}";
        public ObservableCollection<FilamentSpoolProfile> AvailableSpools { get; } = availableSpools;
        public FilamentSpoolProfile? SelectedSpool { get; set; }
    }
}
