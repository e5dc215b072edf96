/*
 * Handles the viewport and build-plate parts of the main window: per-model print scales, camera
 * and display controls, expanding the viewport to fill the window, and choosing the build plate.
 * Scale changes go into _modelScales keyed by file path and are saved through ModelScaleStore.
 * They also drop that file's stored placement offsets, then reload the loaded models. The plate
 * comes from the size combo box: entry 8 uses the custom size, PrinterBedIndex uses the default
 * printer's bed, and other entries are parsed from "W x D [x H]" label text. The chosen index is
 * saved through BuildPlatePreferenceStore, and the preview only gets plate dimensions while the
 * build plate toggle is checked.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ModelLibrary.App.Controls;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Rendering.Analysis;
using ModelLibrary.Rendering.Scene;
using Microsoft.Win32;

namespace ModelLibrary.App;

public partial class MainWindow : Window, ILibraryManagerHost
{
    /// <summary>
    /// Shows the scaled-size line only for a selected model with a non-identity factor and all
    /// three dimensions known. For example, factor 0.5 on a 200 x 100 x 50 model shows "Print scale
    /// 50% → 100 x 50 x 25 mm".
    /// </summary>
    private void UpdateScaleControls(ModelItem? model)
    {
        ScaleModelButton.IsEnabled = model is not null;

        // With no model the factor is just a placeholder, because the null check below already
        // sends that case to the collapsed branch.
        double factor = model is null ? 1 : ScaleFor(model.FilePath);
        if (model is not null
            && !ModelScaling.IsIdentity(factor)
            && model.WidthMm is double
            && model.DepthMm is double
            && model.HeightMm is double
        )
        {
            ScaleInfoText.Text =
                $"Print scale {factor * 100:0.##}% → {model.WidthMm.Value * factor:0.#} x {model.DepthMm.Value * factor:0.#} x {model.HeightMm.Value * factor:0.#} mm";
            ScaleInfoText.Visibility = Visibility.Visible;
        }
        else
        {
            ScaleInfoText.Visibility = Visibility.Collapsed;
        }
    }

    private async void ScaleModel_Click(object sender, RoutedEventArgs e)
    {
        // The focused model must have width, depth and height; the pattern checks all three and
        // binds them to seed the dialog.
        if (
            _viewModel.SelectedModel is not
            {
                WidthMm: double width,
                DepthMm: double depth,
                HeightMm: double height
            } primary
        )
        {
            _viewModel.StatusText = "Select a 3D model first.";
            return;
        }

        // Scale every selected model in step, not just the one in focus. They keep
        // their own sizes, so picking a percentage resizes each by that factor.
        var targets = ModelList
            .SelectedItems.OfType<ModelItem>()
            .ToList();
        // The focused model may not be part of the list selection, so it is put first. This way it
        // is always scaled and counted in the dialog.
        if (targets.All(model => model != primary))
        {
            targets.Insert(0, primary);
        }

        // The dialog is seeded from the focused model only: its name, its dimensions and its
        // current factor, plus how many models will change and the active plate size.
        var dialog = new ModelScaleDialog(
            primary.Name,
            targets.Count,
            width,
            depth,
            height,
            ScaleFor(primary.FilePath),
            CurrentBuildPlateSize()
        )
        {
            Owner = this
        };
        // Cancelling, or closing without a numeric result, leaves every scale untouched.
        if (dialog.ShowDialog() != true || dialog.Result is not double factor)
        {
            return;
        }

        // Each target gets the same absolute factor, which replaces its previous factor instead of
        // multiplying it.
        await ApplyModelScalesAsync(
            targets.Select(target => (target, factor)).ToArray(),
            primary,
            ModelScaling.IsIdentity(factor)
                ? "Models restored to their original size. Original files were not changed."
                : $"Print scale set to {factor * 100:0.##}%. Original files were not changed."
        );
    }

    /// <summary>
    /// Refits only models that have all three dimensions and do not already fit the plate at their
    /// current factor. If no model qualifies, it falls back to shrinking every loaded model
    /// together.
    /// </summary>
    private async void ScaleToFit_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedModel is not { } primary)
        {
            return;
        }

        var plate = CurrentBuildPlateSize();
        // A missing or invalid plate gives no limits to fit against, so the command stops here.
        if (plate is null || !plate.IsValid)
        {
            _viewModel.StatusText = "Choose a build plate size first.";
            return;
        }

        var selectedModels = ModelList
            .SelectedItems.OfType<ModelItem>()
            .ToList();
        if (selectedModels.All(model => model != primary))
        {
            selectedModels.Insert(0, primary);
        }

        var changes = new List<(ModelItem model, double factor)>();
        foreach (ModelItem model in selectedModels)
        {
            if (
                model.WidthMm is not { } width
                || model.DepthMm is not { } depth
                || model.HeightMm is not { } height
            )
            {
                continue;
            }

            double currentFactor = ScaleFor(model.FilePath);
            // The test uses the scaled size. A 300 mm wide model at factor 0.8 is 240 mm, so it
            // already fits a 250 mm plate and is skipped.
            bool alreadyFits =
                width * currentFactor <= plate.WidthMm
                && depth * currentFactor <= plate.DepthMm
                && height * currentFactor <= plate.HeightMm;
            if (alreadyFits)
            {
                continue;
            }

            // FactorToFit gets the unscaled dimensions, so the factor it returns is absolute and
            // replaces the current one; a null result skips the model.
            if (ModelScaling.FactorToFit(
                width,
                depth,
                height,
                plate.WidthMm,
                plate.DepthMm,
                plate.HeightMm
            ) is not { } factor)
            {
                continue;
            }

            changes.Add((model, factor));
        }

        // Reached when every selected model already fits, lacks dimensions, or got no factor from
        // FactorToFit.
        if (changes.Count == 0)
        {
            if (ModelPreview.FactorToFitTogether() is not { } togetherFactor)
            {
                _viewModel.StatusText =
                    "No selected model could be scaled to fit. Use SCALE to enter a size.";
                return;
            }

            // The together factor is relative and applies to all loaded models, not just the
            // selection. It is multiplied into each model's current factor, so 0.5 combined with
            // 0.8 becomes 0.4.
            var allChanges = _loadedModels
                .Select(model => (model, factor: ScaleFor(model.FilePath) * togetherFactor))
                .ToList();
            await ApplyModelScalesAsync(
                allChanges,
                primary,
                $"Scaled all {allChanges.Count:N0} models to {togetherFactor * 100:0.#}% of their current size so they fit on the plate together. Original files were not changed."
            );
            return;
        }

        await ApplyModelScalesAsync(
            changes,
            primary,
            changes.Count == 1
                ? $"Scaled to {changes[0].factor * 100:0.##}% to fit the build volume. Original files were not changed."
                : $"Scaled {changes.Count:N0} models to fit the build volume. Original files were not changed."
        );
    }

    /// <summary>
    /// Writes each new factor and clears that file's stored placement offsets. It then saves all
    /// scales once and reloads every loaded model with a new version number.
    /// </summary>
    private async Task ApplyModelScalesAsync(
        IReadOnlyList<(ModelItem model, double factor)> changes,
        ModelItem primary,
        string status)
    {
        foreach (var (target, factor) in changes)
        {
            // Identity factors are removed rather than stored, so _modelScales only holds real
            // rescales.
            if (ModelScaling.IsIdentity(factor))
            {
                _modelScales.Remove(target.FilePath);
            }
            else
            {
                _modelScales[target.FilePath] = factor;
            }

            // Matches the multi-part key format built by ViewportPartKey, so offsets for the whole
            // file and for each of its parts are all removed.
            string partPrefix = target.FilePath + "::part:";
            // The keys are copied to an array first, because removing from a dictionary while
            // enumerating its Keys throws.
            string[] stalePlacements = _modelPlacementOffsets.Keys.Where(key =>
                string.Equals(key, target.FilePath, StringComparison.Ordinal)
                || key.StartsWith(partPrefix, StringComparison.Ordinal)).ToArray();
            foreach (string stalePlacement in stalePlacements)
            {
                _modelPlacementOffsets.Remove(stalePlacement);
            }
        }

        ModelScaleStore.Save(_modelScales);
        // A resize can change whether models fit, so a previously dismissed bounds warning may
        // show again.
        _boundsWarningDismissed = false;
        _viewModel.StatusText = status;

        // The reload covers all of _loadedModels, not only the changed ones; the pre-incremented
        // version is passed with it.
        await LoadSelectedModelsAsync(_loadedModels, primary, ++_selectionLoadVersion);
    }

    /// <summary>
    /// Resolves the active plate from _lastBuildPlateSelectionIndex for the custom and printer
    /// entries, and otherwise from the selected item's label. A label such as "200 x 180" gives a
    /// height of 200, the larger of width and depth. Returns null when the label is not a string or
    /// has fewer than two numbers. The parsing duplicates BuildPlateOption_Changed, so label
    /// formats must suit both.
    /// </summary>
    private BuildPlateSize? CurrentBuildPlateSize()
    {
        if (_lastBuildPlateSelectionIndex == 8)
        {
            return _customBuildPlateSize;
        }

        if (_lastBuildPlateSelectionIndex == PrinterBedIndex)
        {
            return PrinterBedSize();
        }

        if (BuildPlateSizeBox.SelectedItem is not ComboBoxItem { Content: string value })
        {
            return null;
        }

        // The label is split on 'x' and each part is trimmed. Invariant culture makes "." the
        // decimal separator whatever the user's locale.
        string[] parts = value.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (
            parts.Length < 2
            || !double.TryParse(
                parts[0],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double width
            )
            || !double.TryParse(
                parts[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double depth
            )
        )
        {
            return null;
        }

        double height = parts.Length > 2
            && double.TryParse(
                parts[2],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsedHeight
            )
                ? parsedHeight
                : Math.Max(width, depth);
        return new BuildPlateSize(width, depth, height);
    }

    /// <summary>
    /// A null centroid is reported as unavailable, with the mesh conditions named in the text.
    /// </summary>
    private static string FormatCentroid((double x, double y, double z)? centroid) =>
        centroid is { } value
            ? $"({value.x:0.###}, {value.y:0.###}, {value.z:0.###}) mm"
            : "Unavailable (requires a closed, consistently wound mesh)";

    /// <summary>
    /// Null analysis gives a dash. A closed mesh reports any winding mismatches, and an open mesh
    /// reports its boundary edge count instead.
    /// </summary>
    private static string FormatMeshClosure(MeshAnalysis? analysis)
    {
        if (analysis is null)
        {
            return "—";
        }

        if (analysis.IsClosed)
        {
            return analysis.InconsistentWindingEdgeCount == 0
                ? "Closed"
                : $"Closed, but {analysis.InconsistentWindingEdgeCount:N0} winding mismatch(es)";
        }

        return $"Open — {analysis.BoundaryEdgeCount:N0} boundary edge(s)";
    }

    /// <summary>
    /// Zero compared normals is treated like missing analysis, since there is nothing to judge
    /// orientation by.
    /// </summary>
    private static string FormatNormalOrientation(MeshAnalysis? analysis)
    {
        if (analysis is null || analysis.ComparedNormalCount == 0)
        {
            return "No usable facet normals";
        }

        return analysis.ReversedNormalCount == 0
            ? "Consistent with triangle winding"
            : $"{analysis.ReversedNormalCount:N0} of {analysis.ComparedNormalCount:N0} facet normal(s) reversed";
    }

    /// <summary>
    /// Lists material names, or a placeholder when there are none, and appends the color count only
    /// when it is non-zero.
    /// </summary>
    private static string FormatMaterials(ThreeMfPackageMetadata? metadata)
    {
        if (metadata is null)
        {
            return "—";
        }

        string materials = metadata.MaterialNames.Count == 0
            ? "No named materials"
            : string.Join(", ", metadata.MaterialNames);
        return metadata.ColorCount == 0
            ? materials
            : $"{materials}; {metadata.ColorCount:N0} color definition(s)";
    }

    private static string FormatRelationships(ThreeMfPackageMetadata? metadata)
    {
        if (metadata is null)
        {
            return "—";
        }

        string custom = JoinOrDash(metadata.CustomMetadataNames);
        return $"{metadata.RelationshipCount:N0} package relationship(s); custom: {custom}";
    }

    /// <summary>
    /// ["A", "B"] with noun "object" gives "2 object(s): A, B"; null or empty gives "No objects
    /// declared".
    /// </summary>
    private static string JoinOrCount(IReadOnlyList<string>? values, string noun)
    {
        return values is { Count: > 0 }
            ? $"{values.Count:N0} {noun}(s): {string.Join(", ", values)}"
            : $"No {noun}s declared";
    }

    private static string JoinOrDash(IReadOnlyList<string>? values)
    {
        return values is { Count: > 0 } ? string.Join(", ", values) : "—";
    }

    /// <summary>
    /// Whitespace-only values count as missing, just like null or empty ones.
    /// </summary>
    private static string ValueOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    private static string ValueOrFallback(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// The view buttons each forward to the matching camera preset on the preview.
    /// </summary>
    private void Isometric_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetIsometricView();
    }

    private void Top_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetTopView();
    }

    private void BottomView_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetBottomView();
    }

    private void FrontView_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetFrontView();
    }

    private void BackView_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetBackView();
    }

    private void LeftView_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetLeftView();
    }

    private void RightView_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.SetRightView();
    }

    private void ProjectionMode_Click(object sender, RoutedEventArgs e)
    {
        // The label is read back from IsOrthographic after toggling, so it shows the mode the
        // preview reports.
        ModelPreview.SetOrthographic(!ModelPreview.IsOrthographic);
        ProjectionModeButton.Content = ModelPreview.IsOrthographic ? "Orthographic" : "Perspective";
        ProjectionModeButton.ToolTip = ModelPreview.IsOrthographic
            ? "Using orthographic projection; click for perspective"
            : "Using perspective projection; click for orthographic";
    }

    private void ViewportDisplayMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised before the window is initialized, and any selection that is not a
        // ComboBoxItem.
        if (!IsInitialized || ViewportDisplayModeBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // Labels are matched case-insensitively by upper-casing them; any unrecognized label falls
        // back to Solid.
        var mode = (item.Content?.ToString()?.ToUpperInvariant()) switch
        {
            "WIREFRAME" => ViewportDisplayMode.Wireframe,
            "X-RAY" => ViewportDisplayMode.XRay,
            "OUTLINE" => ViewportDisplayMode.Outline,
            _ => ViewportDisplayMode.Solid
        };
        ModelPreview.SetDisplayMode(mode);
        // The hint is refreshed after the new mode is applied, so it reads
        // ShowingApproximateWireframe for that mode.
        UpdateWireframeApproximationHint();
    }

    private void UpdateWireframeApproximationHint()
    {
        WireframeApproximationHint.Visibility = ModelPreview.ShowingApproximateWireframe
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Undo and redo act on the preview's own view history, not on the library.
    /// </summary>
    private void UndoViewport_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.Undo();
    }

    private void RedoViewport_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.Redo();
    }

    private void ExpandViewport_Click(object sender, RoutedEventArgs e)
    {
        SetViewportExpanded(!_viewportExpanded);
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The key event fires on the window no matter where focus is, so restoring the
        // viewport does not have to steal focus back from the search box or a text field.
        if (!_viewportExpanded || e.Key != Key.Escape)
        {
            return;
        }

        SetViewportExpanded(false);
        e.Handled = true;
    }

    /// <summary>
    /// Returns early when the state is unchanged, so a second expand cannot overwrite the saved
    /// widths with the zeroed ones.
    /// </summary>
    private void SetViewportExpanded(bool expanded)
    {
        if (_viewportExpanded == expanded)
        {
            return;
        }

        _viewportExpanded = expanded;
        if (expanded)
        {
            // Remember the working layout so the restore puts every handle back: the
            // library, the workspace over it, and the properties panel on its right.
            _libraryWidthBeforeViewportExpand = LibraryColumn.Width;
            _workspaceWidthBeforeViewportExpand = WorkspaceColumn.Width;
            // The properties width is remembered only while it is wider than the collapsed width,
            // so a collapsed panel never replaces the last expanded width.
            if (PropertiesColumn.ActualWidth > PropertiesCollapsedWidth)
            {
                _propertiesExpandedWidth = PropertiesColumn.ActualWidth;
            }

            LibraryPanel.Visibility = Visibility.Collapsed;
            LibrarySplitter.Visibility = Visibility.Collapsed;
            LibraryColumn.Width = new GridLength(0);
            LibrarySplitterColumn.Width = new GridLength(0);
            WorkspaceColumn.Width = new GridLength(1, GridUnitType.Star);

            ModelDetailsPanel.Visibility = Visibility.Collapsed;
            PropertiesSplitter.Visibility = Visibility.Collapsed;
            PropertiesExpander.Visibility = Visibility.Collapsed;
            // MinWidth is cleared first, because the grid would otherwise hold the column at its
            // minimum instead of zero.
            PropertiesColumn.MinWidth = 0;
            PropertiesColumn.Width = new GridLength(0);

            ExpandViewportIcon.Data = RestoreViewportGeometry;
            ExpandViewportButton.ToolTip = "Restore the library layout (Esc)";
            AutomationProperties.SetName(ExpandViewportButton, "Restore viewport");
        }
        else
        {
            LibraryColumn.Width = _libraryWidthBeforeViewportExpand;
            // The splitter column goes back to a fixed 10 rather than to a saved value.
            LibrarySplitterColumn.Width = new GridLength(10);
            WorkspaceColumn.Width = _workspaceWidthBeforeViewportExpand;

            LibraryPanel.Visibility = Visibility.Visible;
            LibrarySplitter.Visibility = Visibility.Visible;
            ModelDetailsPanel.Visibility = Visibility.Visible;
            PropertiesSplitter.Visibility = Visibility.Visible;
            PropertiesExpander.Visibility = Visibility.Visible;
            // The properties column is not restored from a saved width here. Its layout is
            // reapplied from the expander's current expanded state.
            SetPropertiesPanelCollapsed(!PropertiesExpander.IsExpanded);

            ExpandViewportIcon.Data = ExpandViewportGeometry;
            ExpandViewportButton.ToolTip = "Expand the viewport; press Esc to restore";
            AutomationProperties.SetName(ExpandViewportButton, "Expand viewport");
        }

        // WPF lays the viewport out at the new width; refit once that layout pass has
        // produced the render size fitting is based on.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            ModelPreview.FitView();
            ModelPreview.Focus();
        }));
    }

    private void UpdateViewportHistoryButtons()
    {
        // Mirrors the preview's history state onto the toolbar buttons.
        UndoViewportButton.IsEnabled = ModelPreview.CanUndo;
        RedoViewportButton.IsEnabled = ModelPreview.CanRedo;
    }

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        ModelPreview.FitView();
    }


    private void Arrange_Click(object sender, RoutedEventArgs e)
    {
        // Arranging moves models, so a dismissed bounds warning may show again.
        _boundsWarningDismissed = false;
        ModelPreview.ArrangeModels();
        _viewModel.StatusText = "Models automatically arranged. Original files were not changed.";
    }

    private void ResetSelectedPosition_Click(object sender, RoutedEventArgs e)
    {
        // Only the preview's placements change; stored offsets are updated separately through
        // StoreViewportPlacements.
        ModelPreview.ResetSelectedPositions();
        _viewModel.StatusText = "Selected model movement reset. Original files were not changed.";
    }

    /// <summary>
    /// Copies each preview placement's offset into _modelPlacementOffsets under its key,
    /// overwriting earlier values, then refreshes the selection controls.
    /// </summary>
    private void StoreViewportPlacements()
    {
        foreach (ViewportModelPlacement placement in ModelPreview.Placements)
        {
            _modelPlacementOffsets[placement.Key] = (placement.OffsetX, placement.OffsetY);
        }

        UpdateViewportSelectionStatus();
    }

    /// <summary>
    /// Single-part models are keyed by path alone. Part 2 of a three-part "a.3mf" becomes
    /// "a.3mf::part:2", the form ApplyModelScalesAsync removes by prefix.
    /// </summary>
    internal static string ViewportPartKey(string filePath, int partIndex, int partCount) =>
        partCount <= 1 ? filePath : $"{filePath}::part:{partIndex}";

    /// <summary>
    /// Reset and remove are only enabled while at least one placement is selected, and the text
    /// describes exactly that selection.
    /// </summary>
    private void UpdateViewportSelectionStatus()
    {
        ViewportModelPlacement[] selected = ModelPreview.Placements
            .Where(placement => placement.IsSelected)
            .ToArray();
        ResetSelectedPositionButton.IsEnabled = selected.Length > 0;
        RemoveFromPlateButton.IsEnabled = selected.Length > 0;
        ViewportSelectionText.Text = ViewportSelectionInfo.Describe(selected);
    }

    private void BuildPlateOption_Changed(object sender, RoutedEventArgs e)
    {
        // _updatingBuildPlateSelection suppresses the change event raised when this handler resets
        // the selection itself.
        if (!IsLoaded || _updatingBuildPlateSelection)
        {
            return;
        }

        // Restore the previous size if the custom size dialog is cancelled.
        if (
            BuildPlateSizeBox.SelectedIndex == 8
            && _customBuildPlateSize is null
            && !EditCustomBuildPlate()
        )
        {
            // The flag is set around the reset so the change event it raises returns early instead
            // of re-entering.
            _updatingBuildPlateSelection = true;
            BuildPlateSizeBox.SelectedIndex = _lastBuildPlateSelectionIndex;
            _updatingBuildPlateSelection = false;
            return;
        }

        // Persist every size choice so the plate returns the next time the user opens
        // the app, whether it is a fixed size or the custom one.
        _lastBuildPlateSelectionIndex = BuildPlateSizeBox.SelectedIndex;
        // The edit button is only shown while the custom entry (index 8) is the active choice.
        EditCustomPlateButton.Visibility = _lastBuildPlateSelectionIndex == 8
            ? Visibility.Visible
            : Visibility.Collapsed;
        BuildPlatePreferenceStore.Save(new BuildPlatePreference(
            _customBuildPlateSize,
            _lastBuildPlateSelectionIndex,
            1
        ));

        // With the toggle off the plate is cleared from the preview, but the choice above has
        // already been recorded and saved.
        if (BuildPlateToggle.IsChecked != true)
        {
            ModelPreview.SetBuildPlate(null, null);
            return;
        }

        // The custom entry is only applied once a custom size exists; otherwise it falls through
        // to the label parsing below.
        if (_lastBuildPlateSelectionIndex == 8 && _customBuildPlateSize is not null)
        {
            ModelPreview.SetBuildPlate(
                _customBuildPlateSize.WidthMm,
                _customBuildPlateSize.DepthMm,
                _customBuildPlateSize.HeightMm);
            return;
        }

        if (_lastBuildPlateSelectionIndex == PrinterBedIndex)
        {
            // With no usable printer bed nothing is sent, so the preview keeps whatever plate it
            // had.
            if (PrinterBedSize() is { } bed)
            {
                ModelPreview.SetBuildPlate(bed.WidthMm, bed.DepthMm, bed.HeightMm);
            }

            return;
        }

        if (BuildPlateSizeBox.SelectedItem is not ComboBoxItem { Content: string value })
        {
            return;
        }

        // Same parsing as CurrentBuildPlateSize, including the height fallback to the larger of
        // width and depth.
        string[] parts = value.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (
            parts.Length < 2
            || !double.TryParse(
                parts[0],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double width
            )
            || !double.TryParse(
                parts[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double depth
            )
        )
        {
            return;
        }

        double height = parts.Length > 2
            && double.TryParse(
                parts[2],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsedHeight
            )
                ? parsedHeight
                : Math.Max(width, depth);
        ModelPreview.SetBuildPlate(width, depth, height);
    }

    /// <summary>
    /// Returns null without a default slicer, or when its bed width or depth is not positive. A 256
    /// x 256 bed with build height 0 becomes 256 tall.
    /// </summary>
    private BuildPlateSize? PrinterBedSize()
    {
        PrinterProfile? printer = _defaultSlicer;
        if (printer is null || printer.BedWidthMm <= 0 || printer.BedDepthMm <= 0)
        {
            return null;
        }

        return new BuildPlateSize(
            printer.BedWidthMm,
            printer.BedDepthMm,
            printer.BuildHeightMm > 0 ? printer.BuildHeightMm : Math.Max(printer.BedWidthMm, printer.BedDepthMm));
    }

    /// <summary>
    /// Shows or hides the printer entry and fills in its label. It only reselects the plate when
    /// the bed's signature changes.
    /// </summary>
    private void ApplyPrinterBed()
    {
        BuildPlateSize? bed = PrinterBedSize();
        PrinterBedItem.Visibility = bed is null ? Visibility.Collapsed : Visibility.Visible;

        if (bed is null)
        {
            // If the printer entry disappears while selected, the selection moves to entry 5.
            if (BuildPlateSizeBox.SelectedIndex == PrinterBedIndex)
            {
                BuildPlateSizeBox.SelectedIndex = 5;
            }

            return;
        }

        // bed being non-null means PrinterBedSize found a default slicer, which is why the
        // null-forgiving access holds.
        PrinterBedItem.Content = $"{_defaultSlicer!.Name}: {bed.WidthMm:0.#} x {bed.DepthMm:0.#} x {bed.HeightMm:0.#}";
        PrinterBedItem.ToolTip =
            $"The bed of {_defaultSlicer.Name}, your default printer. Models that fit here fit on the bed in {SlicerHandoff.SlicerLabel(_defaultSlicer)}.";

        // Only reselect the plate when the bed itself has changed.
        string bedSignature = $"{_defaultSlicer.Id}|{bed.WidthMm}|{bed.DepthMm}|{bed.HeightMm}";
        // The signature includes the printer id, so switching to another printer with an identical
        // bed still counts as a change.
        if (bedSignature == _appliedPrinterBed)
        {
            return;
        }
        _appliedPrinterBed = bedSignature;

        // An entry that is already selected raises no SelectionChanged, so re-apply the
        // plate directly in that case.
        if (BuildPlateSizeBox.SelectedIndex == PrinterBedIndex)
        {
            BuildPlateOption_Changed(this, new RoutedEventArgs());
        }
        else
        {
            BuildPlateSizeBox.SelectedIndex = PrinterBedIndex;
        }
    }

    /// <summary>
    /// The plate is only reapplied when the dialog was accepted.
    /// </summary>
    private void EditCustomPlate_Click(object sender, RoutedEventArgs e)
    {
        if (EditCustomBuildPlate())
        {
            BuildPlateOption_Changed(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Returns true only when the dialog is accepted with a size; cancelling leaves the current
    /// custom size unchanged. On success it saves the size with index 8 straight away, before any
    /// selection handler runs.
    /// </summary>
    private bool EditCustomBuildPlate()
    {
        var dialog = new CustomBuildPlateDialog(_customBuildPlateSize) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } size)
        {
            return false;
        }

        _customBuildPlateSize = size;
        UpdateCustomBuildPlateOption();
        BuildPlatePreferenceStore.Save(
            new BuildPlatePreference(
                size,
                8,
                1));
        return true;
    }

    private void UpdateCustomBuildPlateOption()
    {
        // Shows the stored custom dimensions in the tooltip, or asks for them when none exist yet.
        CustomBuildPlateItem.ToolTip = _customBuildPlateSize is { } size
            ? $"Custom build volume: {size.WidthMm} x {size.DepthMm} x {size.HeightMm} mm"
            : "Enter a custom width, depth, and height in millimeters";
    }
}
