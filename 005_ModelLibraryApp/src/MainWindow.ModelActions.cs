/*
 * Implements the main window's actions on library models: the build-volume warning banner, folder,
 * path and copy commands, favorites, hiding from the library, removing models or parts from the
 * plate, and handing the selection to a slicer. A slicer handoff starts in TryGetSlicerRequest,
 * which gathers the selected paths and their viewport placements. OpenSlicer_Click then launches
 * the cached default profile, or falls back to ChooseSlicer_Click and its profiles dialog. Either
 * path continues with WaitForSlicerAsync and then ConfirmSlicerHandoffAsync. State shared across
 * methods includes _boundsWarningDismissed, _defaultSlicer (refreshed by
 * RefreshDefaultSlicerAsync), the _removedPartKeys mirror of the viewport's removed parts, and
 * _suppressSelectionLoadSchedule, which is set while code edits the list selection so that only
 * one load is scheduled afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Printing.Slicers;

namespace ModelLibrary.App;

public partial class MainWindow : ILibraryManagerHost
{
    /// <summary>
    /// Rebuilds the warning banner from the viewport's current build-volume status, so it is meant
    /// to be called whenever placements or the printer bed change.
    /// </summary>
    private void UpdateBuildVolumeWarning()
    {
        var status = ModelPreview.BuildVolumeStatus;
        if (status.IsValid)
        {
            // A valid status clears the dismissal, so a later overrun shows the banner again even
            // if the user dismissed an earlier one.
            _boundsWarningDismissed = false;
            BuildVolumeWarningPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Only overruns above 0.01 mm are listed, so rounding noise never produces a "0 mm" entry;
        // with the 0.# format, a left overrun of 12.34 reads "12.3 mm past the left edge".
        var overruns = new List<string>();
        if (status.LeftOverrunMm > 0.01) overruns.Add($"{status.LeftOverrunMm:0.#} mm past the left edge");
        if (status.RightOverrunMm > 0.01) overruns.Add($"{status.RightOverrunMm:0.#} mm past the right edge");
        if (status.FrontOverrunMm > 0.01) overruns.Add($"{status.FrontOverrunMm:0.#} mm past the front edge");
        if (status.BackOverrunMm > 0.01) overruns.Add($"{status.BackOverrunMm:0.#} mm past the back edge");
        if (status.HeightOverrunMm > 0.01) overruns.Add($"{status.HeightOverrunMm:0.#} mm above the height limit");
        if (status.BelowPlateMm > 0.01) overruns.Add($"{status.BelowPlateMm:0.#} mm below the plate");

        var description = string.Join("; ", overruns);
        // The count picks the plural: 1 gives "1 model outside: ...", while 3 gives "3 models
        // outside: ...".
        BuildVolumeWarningText.Text =
            $"{status.InvalidModelCount:N0} model{(status.InvalidModelCount == 1 ? string.Empty : "s")} outside: {description}.";
        if (ModelPreview.ModelsNeedMoreThanPlate)
        {
            BuildVolumeWarningText.Text +=
                " Together they need more room than the whole plate, so Arrange can't fit them all. Scale to fit shrinks them all by the same amount, or remove some or send them separately.";
        }
        BuildVolumeWarningText.ToolTip =
            $"{status.InvalidModelCount:N0} model{(status.InvalidModelCount == 1 ? " is" : "s are")} outside the selected build volume: {description}. Move, center, or arrange before printing.";

        // The text is refreshed even while the banner is dismissed, so it shows current numbers
        // once the dismissal is cleared.
        BuildVolumeWarningPanel.Visibility = _boundsWarningDismissed
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void CenterOnPlate_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the dismissal first means the banner returns if centering still leaves models
        // outside; the status check after centering picks which message to show.
        _boundsWarningDismissed = false;

        ModelPreview.CenterOutOfBoundsModels();
        _viewModel.StatusText = ModelPreview.BuildVolumeStatus.IsValid
            ? "Model centered inside the selected build volume."
            : "Model centered, but it is still larger than the selected build volume. Use SCALE to resize it, or open it in the slicer to rotate it.";
    }

    private void DismissBoundsWarning_Click(object sender, RoutedEventArgs e)
    {
        // This hides the banner only until the status turns valid, until Center on plate is used,
        // or until a slicer request resets the flag.
        _boundsWarningDismissed = true;
        BuildVolumeWarningPanel.Visibility = Visibility.Collapsed;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedModel;
        // With nothing selected, or with no file path, the command silently does nothing.
        if (selected is null || string.IsNullOrWhiteSpace(selected.FilePath))
        {
            return;
        }

        var folder = Path.GetDirectoryName(selected.FilePath);
        // A folder that no longer exists on disk is skipped without any message.
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", folder)
            {
                UseShellExecute = true
            });
        }
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        var path = _viewModel.SelectedModel?.FilePath;
        // Both a missing selection and a blank path lead to the same hint, and the clipboard is
        // left untouched.
        if (string.IsNullOrWhiteSpace(path))
        {
            _viewModel.StatusText = "Select a model before copying its path.";
            return;
        }

        System.Windows.Clipboard.SetText(path);
        _viewModel.StatusText = "Full model path copied to the clipboard.";
    }

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedModel;
        // The source file must still exist on disk, because File.Copy below reads it directly.
        if (selected is null || !File.Exists(selected.FilePath))
        {
            System.Windows.MessageBox.Show("Select an indexed model first.", "Save Copy", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog filter follows the model's format, compared in upper case; any format not
        // listed, including STL itself, falls back to the STL filter.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileName(selected.FilePath),
            Filter = selected.Format.ToUpperInvariant() switch
            {
                "3MF" => "3MF files (*.3mf)|*.3mf|All files (*.*)|*.*",
                "GLB" => "GLB files (*.glb)|*.glb|All files (*.*)|*.*",
                "OBJ" => "OBJ files (*.obj)|*.obj|All files (*.*)|*.*",
                "GLTF" => "glTF files (*.gltf)|*.gltf|All files (*.*)|*.*",
                "PLY" => "PLY files (*.ply)|*.ply|All files (*.*)|*.*",
                "PDF" => "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                "JPG" or "JPEG" => "JPEG images (*.jpg;*.jpeg)|*.jpg;*.jpeg|All files (*.*)|*.*",
                "PNG" => "PNG images (*.png)|*.png|All files (*.*)|*.*",
                "WEBP" => "WebP images (*.webp)|*.webp|All files (*.*)|*.*",
                "GIF" => "GIF images (*.gif)|*.gif|All files (*.*)|*.*",
                "BMP" => "Bitmap images (*.bmp)|*.bmp|All files (*.*)|*.*",
                "SVG" => "SVG images (*.svg)|*.svg|All files (*.*)|*.*",
                _ => "STL files (*.stl)|*.stl|All files (*.*)|*.*"
            }
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Overwrite is allowed because the destination was chosen in the save dialog. Only
                // IO and access errors become a warning; any other exception propagates.
                File.Copy(selected.FilePath, dialog.FileName, overwrite: true);
                _viewModel.StatusText = $"Saved copy to {dialog.FileName}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Windows.MessageBox.Show($"The copy could not be saved: {ex.Message}", "Save Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private async Task RefreshDefaultSlicerAsync()
    {
        try
        {
            // Any failure while loading profiles leaves no default, so the button falls back to
            // "Choose slicer" rather than offering a profile that could not be read.
            var profiles = await new PrinterProfileStore().LoadAsync();
            _defaultSlicer = SlicerHandoff.UsableDefault(profiles);
        }
        catch (Exception)
        {
            _defaultSlicer = null;
        }

        UpdateOpenInSlicerButton();

        // The loaded model now has a printer's bed size to render against.
        ApplyPrinterBed();
    }

    private void UpdateOpenInSlicerButton()
    {
        // Returns early when the window's controls are not ready yet, because the label and
        // buttons below would not exist.
        if (!IsInitialized)
        {
            return;
        }

        var profile = _defaultSlicer;
        if (profile is null)
        {
            ChooseSlicerLabel.Text = "Choose slicer";
            ChooseSlicerButton.ToolTip = "Choose a slicer or printer workflow. Set a default slicer there to open it in one click.";
            ChooseSlicerArrowButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The count is at least 1, so a shown model with an empty list selection still gets the
        // single-model label and tooltip.
        var count = Math.Max(1, ModelList.SelectedItems.Count);
        ChooseSlicerLabel.Text = SlicerHandoff.OpenLabel(profile, count);
        ChooseSlicerButton.ToolTip = count > 1
            ? $"Open the selected models as one plate in {SlicerHandoff.SlicerLabel(profile)}, your default slicer. Your original files are never changed."
            : $"Open in {SlicerHandoff.SlicerLabel(profile)}, your default slicer. Your original file is never changed.";
        ChooseSlicerArrowButton.Visibility = Visibility.Visible;
    }

    private async void OpenSlicer_Click(object sender, RoutedEventArgs e)
    {
        // Without a default profile, the click behaves exactly like the Choose slicer button.
        if (_defaultSlicer is null)
        {
            ChooseSlicer_Click(sender, e);
            return;
        }

        if (!TryGetSlicerRequest(out var model, out var paths, out var placements))
        {
            return;
        }

        var profile = _defaultSlicer;
        var label = SlicerHandoff.SlicerLabel(profile);

        // Capture now, while the viewport still shows the selection. Everything
        // after this point can take a while, and switching to the slicer window
        // meanwhile must not turn the picture into one of the slicer.
        var picture = ViewportSnapshot.TryCapture(ModelPreview);
        // Both buttons stay disabled while the launch runs, so a second click cannot start another
        // handoff; the finally block re-enables them on every path out.
        ChooseSlicerButton.IsEnabled = false;
        ChooseSlicerArrowButton.IsEnabled = false;
        try
        {
            // The callbacks let the handoff ask before remapping many colors, report progress
            // through a busy overlay shown after 300 ms, and confirm sending models too big for
            // the bed. A Yes answer lets each of those steps go ahead.
            var launched = await _slicerHandoff.OpenAsync(
                profile,
                paths,
                placements,
                paths.Count > 1,
                colors =>
                {
                    var result = System.Windows.MessageBox.Show(
                        this,
                        SlicerHandoff.ManyColorsMessage(colors),
                        "Remap colors to T1–T4",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    return result == MessageBoxResult.Yes;
                },
                status =>
                {
                    _viewModel.StatusText = status;
                    ShowBusy(
                        SlicerBusyOwner,
                        $"Preparing for {label}",
                        status,
                        null,
                        TimeSpan.FromMilliseconds(300),
                        false);
                },
                bed => System.Windows.MessageBox.Show(
                    this,
                    SlicerHandoff.TooBigForBedMessage(profile, bed),
                    "Too big for the bed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes);
            // A false result is treated as a cancellation: the overlay is cleared, and the wait
            // and confirmation steps are skipped.
            if (!launched)
            {
                HideBusy(SlicerBusyOwner);
                _viewModel.StatusText =
                    "Slicer handoff canceled. Adjust the selection or continue and remap colors in Snapmaker Orca.";
                return;
            }
        }
        catch (Exception ex)
        {
            // Failures are reported in the status bar rather than a dialog, and the return skips
            // the wait and confirmation.
            HideBusy(SlicerBusyOwner);
            _viewModel.StatusText =
                $"Could not open {label}: {ex.Message} Use the arrow beside the button to check its settings.";
            return;
        }
        finally
        {
            ChooseSlicerButton.IsEnabled = true;
            ChooseSlicerArrowButton.IsEnabled = true;
        }

        // This success text is set before waiting; WaitForSlicerAsync then replaces it with either
        // "Opened" or "Sent", depending on how the wait ends.
        _viewModel.StatusText = $"Opened in {label}. Your original files were not changed.";
        await WaitForSlicerAsync(profile, _slicerHandoff.LaunchedPaths);
        await ConfirmSlicerHandoffAsync(model, paths, profile, picture);
    }

    /// <summary>
    /// Waits until the slicer has finished opening the files, and says so while
    /// it does.
    /// </summary>
    private async Task WaitForSlicerAsync(PrinterProfile profile, IReadOnlyList<string> launchedPaths)
    {
        // When nothing was launched, there is nothing to watch, so only the busy overlay is
        // cleared.
        if (launchedPaths.Count == 0)
        {
            HideBusy(SlicerBusyOwner);
            return;
        }

        var label = SlicerHandoff.SlicerLabel(profile);
        // Completing the task stored in _busyContinue ends the wait early. That outcome is
        // reported as "Sent" rather than "Opened".
        var carryOn = new TaskCompletionSource();
        _busyContinue = carryOn;
        // The token is cancelled in the finally block, so the load watcher stops as soon as this
        // method leaves, whichever task finished first.
        using var stop = new CancellationTokenSource();
        // The "Preparing" overlay is replaced by an "Opening" overlay that differs in its last
        // argument.
        HideBusy(SlicerBusyOwner);
        var opening =
            $"Big models can take a minute to load. If {label} asks a question, such as which printer to use, answer it there.";
        ShowBusy(SlicerBusyOwner, $"Opening in {label}", opening, null, null, true);
        _viewModel.StatusText = $"Waiting for {label} to finish loading...";
        try
        {
            var loaded = SlicerHandoff.WaitUntilLoadedAsync(
                profile,
                launchedPaths,
                timeout: TimeSpan.FromMinutes(5),
                cancellationToken: stop.Token,
                slicerAsks: question =>
                {
                    // A null question means nothing is being asked any more, so the plain opening
                    // message comes back.
                    if (question is null)
                    {
                        ShowBusy(SlicerBusyOwner, $"Opening in {label}", opening, null, null, true);
                        return;
                    }
                    ShowBusy(
                        SlicerBusyOwner,
                        $"{label} is asking you something",
                        $"“{question}” is open in {label}. Answer it there and loading carries on.",
                        null,
                        null,
                        true);
                    _viewModel.StatusText =
                        $"{label} is waiting for you: answer “{question}” in {label}.";
                });
            // Only a load task that finishes first, succeeds and returns true counts as "Opened".
            // A timeout after five minutes, a false result, a fault or an early carry-on all
            // report "Sent".
            if (await Task.WhenAny(loaded, carryOn.Task) == loaded
                && loaded.IsCompletedSuccessfully && loaded.Result)
            {
                _viewModel.StatusText = $"Opened in {label}. Your original files were not changed.";
            }
            else
            {
                _viewModel.StatusText = $"Sent to {label}. Your original files were not changed.";
            }
        }
        finally
        {
            stop.Cancel();
            // The field is cleared only if it still holds this wait's task, so a newer wait that
            // replaced it is not disturbed.
            if (ReferenceEquals(_busyContinue, carryOn))
            {
                _busyContinue = null;
            }
            HideBusy(SlicerBusyOwner);
        }
    }

    private async void ChooseSlicer_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSlicerRequest(out var model, out var paths, out var placements))
        {
            return;
        }

        // The snapshot is taken before the modal dialog opens, while the viewport still shows the
        // selection.
        var picture = ViewportSnapshot.TryCapture(ModelPreview);

        var handoff = new PrinterProfilesWindow(paths, placements, ModelPreview.BuildVolumeStatus.IsValid) { Owner = this };
        var sent = handoff.ShowDialog() == true;
        // The refresh runs whether or not anything was sent, so the button label and bed follow
        // the profiles as they are stored once the dialog closes.
        await RefreshDefaultSlicerAsync();
        if (!sent)
        {
            return;
        }

        // The window does the launching but does not wait for the slicer to
        // load, so wait here.
        var handedOff = handoff.HandedOffProfile;
        // Without a handed-off profile, the wait is skipped, but the confirmation still runs with
        // a null profile.
        if (handedOff is not null)
        {
            await WaitForSlicerAsync(handedOff, handoff.HandedOffPaths);
        }

        // Confirm after the wait rather than at the moment of sending.
        await ConfirmSlicerHandoffAsync(model, paths, handoff.HandedOffProfile, picture);
    }

    /// <summary>
    /// Returns false only for an image or PDF selection, or when no paths are selected at all. An
    /// out-of-bounds plate does not block the request; it only re-shows the warning banner.
    /// </summary>
    private bool TryGetSlicerRequest(
        out ModelItem? primary,
        out IReadOnlyList<string> modelPaths,
        out IReadOnlyDictionary<string, SlicerModelPlacement> placements)
    {
        primary = null;
        modelPaths = [];
        placements = new Dictionary<string, SlicerModelPlacement>();
        var selected = _viewModel.SelectedModel;
        if (selected is not null && IsTwoDimensionalFormat(selected))
        {
            _viewModel.StatusText = "Slicing is not available for images or PDF files.";
            return false;
        }
        if (!ModelPreview.BuildVolumeStatus.IsValid)
        {
            _boundsWarningDismissed = false;
            UpdateBuildVolumeWarning();
            _viewModel.StatusText = "Direct printing and export are disabled until the highlighted model is inside the build volume. You can still open it in the slicer.";
        }

        // The shown model is merged into the list selection, compared case-insensitively, and
        // placed first when it is missing; for example, a list of B and C with A shown becomes A,
        // B, C.
        var selectedModels = ModelList.SelectedItems.OfType<ModelItem>().ToList();
        var shown = _viewModel.SelectedModel;
        if (shown is not null && selectedModels.All(model =>
                !string.Equals(model.FilePath, shown.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            selectedModels.Insert(0, shown);
        }

        var distinctPaths = selectedModels
            .Select(model => model.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (distinctPaths.Length == 0)
        {
            _viewModel.StatusText = "Select one or more models before opening a slicer.";
            return false;
        }

        // The primary model is the shown one if there is one, otherwise the first selected list
        // item; the non-empty check above guarantees that element exists.
        primary = shown ?? selectedModels[0];
        modelPaths = distinctPaths;

        // Read each model's exact place from the viewport itself, rather than
        // rebuilding placement from items inspected at different times.
        var shownBounds = ModelPreview.Placements.ToDictionary(
            placement => placement.Key,
            placement => placement.Bounds,
            StringComparer.OrdinalIgnoreCase);
        // A path missing from the viewport gets default bounds. Keys ignore case to match the
        // deduplicated paths. The parts of a multi-part file carry their own shown places, and
        // parts removed from the plate are left out.
        placements = distinctPaths.ToDictionary(
            path => path,
            path => SlicerModelPlacement.From(path, shownBounds.GetValueOrDefault(path)) with { Parts = PartPlacements(path, shownBounds) },
            StringComparer.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// Single-part files, or files with no known part count, get null. Each part of a multi-part
    /// file gets its removed flag and, when the viewport has its key, the minimum corner of its
    /// shown bounds; otherwise its position is left null.
    /// </summary>
    private IReadOnlyList<SlicerPartPlacement>? PartPlacements(string path, Dictionary<string, System.Windows.Media.Media3D.Rect3D> shownBounds)
    {
        var partCount = _loadedPartCounts.GetValueOrDefault(path, 1);
        if (partCount <= 1)
        {
            return null;
        }

        return Enumerable.Range(0, partCount).Select(partIndex =>
        {
            var key = ViewportPartKey(path, partIndex, partCount);
            return new SlicerPartPlacement(0, 0, _removedPartKeys.Contains(key),
                shownBounds.TryGetValue(key, out var bounds) ? new System.Numerics.Vector3((float)bounds.X, (float)bounds.Y, (float)bounds.Z) : null);
        }).ToArray();
    }

    private async Task ConfirmSlicerHandoffAsync(
        ModelItem model,
        IReadOnlyCollection<string> modelPaths,
        PrinterProfile? profile,
        System.Windows.Media.Imaging.BitmapSource? picture)
    {
        // The existing setup is matched by file path, ignoring case. The first stored setup and
        // the profile's slicer name also feed the initial values.
        var printSetups = await _viewModel.GetPrintSetupsAsync();
        var existing = printSetups.FirstOrDefault(setup =>
            setup.FilePath.Equals(model.FilePath, StringComparison.OrdinalIgnoreCase));
        var initialSetup = PrintSetupOptions.CreateInitial(model, existing, printSetups.FirstOrDefault(), profile?.SlicerName);
        // Brand suggestions are the distinct, non-blank filament brands of earlier setups, sorted
        // case-insensitively.
        var brands = printSetups
            .Select(setup => setup.FilamentBrand)
            .Where(brand => !string.IsNullOrWhiteSpace(brand))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(brand => brand, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var properties = _modelPropertiesByPath.GetValueOrDefault(model.FilePath) ?? [];
        // The count passed is the number of other models sent alongside the primary; for example,
        // three paths give 2.
        var confirmation = new SentToSlicerWindow(
            model, initialSetup, brands, properties, profile, modelPaths.Count - 1, picture)
        {
            PlacementTarget = this
        };
        confirmation.ShowDialog();
        // Recording the send and saving the setup are independent, so either can happen without
        // the other.
        if (confirmation.ConfirmedSent)
        {
            await _viewModel.RecordSlicerSendAsync(modelPaths);
        }
        if (confirmation.Result is not null)
        {
            await _viewModel.SavePrintSetupAsync(confirmation.Result);
        }
    }

    private async void FavoriteStar_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled keeps the star click from also acting on the list row beneath
        // it.
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: ModelItem model })
        {
            return;
        }
        await _viewModel.SetFavoriteAsync(model, !model.IsFavorite);
    }

    private async void FavoriteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ModelItem model })
        {
            return;
        }
        await _viewModel.SetFavoriteAsync(model, !model.IsFavorite);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedModel;
        if (selected is null)
        {
            return;
        }
        var confirm = System.Windows.MessageBox.Show(
            $"Hide '{selected.Name}' from the library? The file on disk is not deleted, and you can restore it from Manage library > Hidden items.",
            "Hide from library",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The other selected paths and the scroll offset are captured before removal, because
        // hiding the model rebuilds the list; both are restored afterwards.
        var survivingPaths = SelectedListPathsExcluding([selected.FilePath]);
        var scrollOffset = GetModelListScrollViewer()?.VerticalOffset;
        await _viewModel.RemoveSelectedModelAsync();
        RestoreListSelection(survivingPaths);
        RestoreListScrollOffset(scrollOffset);
    }

    private void RemoveFromPlate_Click(object sender, RoutedEventArgs e)
    {
        RemoveViewportSelectedModelsFromPlate();
    }

    private void RestoreRemovedParts_Click(object sender, RoutedEventArgs e)
    {
        // The status text claims success without checking how many parts were actually restored.
        ModelPreview.RestoreRemovedItems();
        _viewModel.StatusText = "Removed parts are back on the plate.";
    }

    /// <summary>
    /// Mirrors the viewport's removed keys into _removedPartKeys, which PartPlacements and the
    /// plate-removal logic read, and updates the notice with the count.
    /// </summary>
    private void SyncRemovedParts()
    {
        _removedPartKeys.Clear();
        _removedPartKeys.UnionWith(ModelPreview.RemovedKeys);

        var removed = _removedPartKeys.Count;
        RemovedPartsNotice.Visibility = removed > 0 ? Visibility.Visible : Visibility.Collapsed;
        RemovedPartsText.Text = removed == 1
            ? "1 part removed from this plate  ·  left out when sent to the slicer"
            : $"{removed:N0} parts removed from this plate  ·  left out when sent to the slicer";
    }

    /// <summary>
    /// For each loaded model, the selected part keys are compared with that model's parts still on
    /// the plate. Example: a model with 4 parts, 1 already removed and 2 selected has 2 &lt; 3, so
    /// only those parts are removed. Selecting all 3 remaining parts removes the whole model from
    /// the viewer instead.
    /// </summary>
    private void RemoveViewportSelectedModelsFromPlate()
    {
        var selectedParts = new HashSet<string>(ModelPreview.SelectedKeys, StringComparer.OrdinalIgnoreCase);
        if (selectedParts.Count == 0)
        {
            return;
        }

        var partKeys = new List<string>();
        var wholeItems = new List<ModelItem>();

        foreach (var model in _loadedModels)
        {
            // Math.Max ensures at least one key, even when the stored part count is zero or
            // missing.
            var partCount = Math.Max(1, _loadedPartCounts.GetValueOrDefault(model.FilePath, 1));
            var allPartKeys = Enumerable.Range(0, partCount)
                .Select(partIndex => ViewportPartKey(model.FilePath, partIndex, partCount))
                .ToArray();
            var selectedPartKeys = allPartKeys.Where(selectedParts.Contains).ToArray();
            if (selectedPartKeys.Length == 0)
            {
                continue;
            }

            var remainingParts = allPartKeys.Count(key => !_removedPartKeys.Contains(key));
            if (partCount > 1 && selectedPartKeys.Length < remainingParts)
            {
                partKeys.AddRange(selectedPartKeys);
            }
            else
            {
                wholeItems.Add(model);
            }
        }

        if (partKeys.Count > 0)
        {
            ModelPreview.RemoveItems(partKeys, true);
            _viewModel.StatusText = partKeys.Count == 1
                ? "Removed 1 part from the plate. It's left out when you send to the slicer; Ctrl+Z or Restore puts it back. Your file is not changed."
                : $"Removed {partKeys.Count:N0} parts from the plate. They're left out when you send to the slicer; Ctrl+Z or Restore puts them back. Your file is not changed.";
        }

        var removed = wholeItems.ToArray();
        if (removed.Length == 0)
        {
            return;
        }

        // The flag stops each deselection from scheduling its own load; one
        // ScheduleSelectedModelsLoad follows, and the finally block resets the flag even if a
        // removal throws.
        _suppressSelectionLoadSchedule = true;
        try
        {
            foreach (var model in removed)
            {
                ModelList.SelectedItems.Remove(model);
            }
        }
        finally
        {
            _suppressSelectionLoadSchedule = false;
        }

        ScheduleSelectedModelsLoad();
        _viewModel.StatusText = removed.Length == 1
            ? $"Removed {removed[0].Name} from the viewer."
            : $"Removed {removed.Length:N0} models from the viewer.";
    }

    /// <summary>
    /// Returns the selected list paths not in the given set, compared case-insensitively, so they
    /// can be reselected after the list changes.
    /// </summary>
    private string[] SelectedListPathsExcluding(IReadOnlyCollection<string> pathsBeingRemoved)
    {
        var removing = new HashSet<string>(pathsBeingRemoved, StringComparer.OrdinalIgnoreCase);
        return ModelList.SelectedItems.OfType<ModelItem>()
            .Select(m => m.FilePath)
            .Where(path => !removing.Contains(path))
            .ToArray();
    }

    private void RestoreListSelection(IReadOnlyCollection<string> filePaths)
    {
        // An empty set returns early, without scheduling a load.
        if (filePaths.Count == 0)
        {
            return;
        }

        _suppressSelectionLoadSchedule = true;
        try
        {
            var keep = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
            // Only models still present in the filtered list can be reselected; the other paths
            // are dropped silently.
            foreach (var model in _viewModel.FilteredModels.Where(model => keep.Contains(model.FilePath)))
            {
                ModelList.SelectedItems.Add(model);
            }
        }
        finally
        {
            _suppressSelectionLoadSchedule = false;
        }

        ScheduleSelectedModelsLoad();
    }

    private ScrollViewer? GetModelListScrollViewer()
    {
        // The scroll viewer is found once in the visual tree and cached in _modelListScrollViewer;
        // the result is null if none is found yet.
        return _modelListScrollViewer ?? (_modelListScrollViewer = FindDescendant<ScrollViewer>(ModelList));
    }
}
