/*
 * Loads a selection of model files into the 3D preview, shows progress on a delayed busy card, and
 * fills the properties panel for one primary model. LoadSelectedModelsAsync loads each supported
 * file through the scene manager and records its unscaled size and triangle count on the item. A
 * 3MF file with several parts is split into separately placeable viewport inputs, and the primary
 * model is analyzed off the UI thread. After each await the cancellation token and the load
 * version are checked against _selectionLoadVersion, so a newer selection quietly abandons an
 * older load. ShowBusy, ShowBusyNow, HideBusy and UpdateBusyCard share _busyOwner, _busyStarted
 * and _busyShowAt, and only the owner that opened the card can hide it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ModelLibrary.App.Controls;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;
using ModelLibrary.Rendering.Analysis;
using ModelLibrary.Rendering.Loaders;
using ModelLibrary.Rendering.Scene;

namespace ModelLibrary.App;

public partial class MainWindow
{
    /// <summary>
    /// The loadVersion argument is compared with _selectionLoadVersion throughout, so the caller
    /// must bump that field before starting a new load for the older one to stop.
    /// </summary>
    private async Task LoadSelectedModelsAsync(IReadOnlyList<ModelItem> models, ModelItem? primary, int loadVersion)
    {
        // Cancelling the previous token source signals any load still in flight before a new
        // source replaces it for this call.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellationToken = _loadCancellation.Token;

        _loadedModels = models.ToArray();
        // With no explicit primary the first model is used, and with an empty list primary stays
        // null and _loadedPrimaryPath becomes null.
        primary ??= models.FirstOrDefault();
        _loadedPrimaryPath = primary?.FilePath;
        SyncCategoryBox(primary);
        HidePdfView();

        if (models.Count == 0)
        {
            ModelPreview.ClearModel();
            SyncRemovedParts();
            UpdateWireframeApproximationHint();
            ViewportHint.Text = "Select one or more STL, 3MF, GLB, OBJ, glTF, or PLY models to preview";
            _viewModel.SetSelectedProperties([]);
            return;
        }

        ViewportHint.Text = models.Count == 1 ? "Loading model..." : $"Loading {models.Count:N0} models...";
        try
        {
            // The owner string ties the busy card to this load version, so the finally block of an
            // older load cannot hide a card that a newer load has taken over.
            string busyOwner = $"load:{loadVersion}";
            // The 400 ms delay keeps quick loads from flashing the card; a single model gets an
            // indeterminate bar, several start at 0.
            ShowBusy(
                busyOwner,
                models.Count == 1 ? "Loading model" : $"Loading {models.Count:N0} models",
                models[0].Name,
                models.Count == 1 ? null : 0,
                TimeSpan.FromMilliseconds(400));

            var loaded = new List<(ModelItem Model, ModelGeometry Geometry, IReadOnlyList<ModelGeometry> Parts)>();
            var failures = new List<string>();
            for (int index = 0; index < models.Count; index++)
            {
                // Checked before each file so a newer selection stops the loop without touching
                // the UI further.
                if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;

                ModelItem model = models[index];
                // Formats are matched case-insensitively against the same list shown in the
                // empty-selection hint, and anything else is recorded as a failure rather than
                // attempted.
                if (!model.Format.Equals("STL", StringComparison.OrdinalIgnoreCase)
                    && !model.Format.Equals("3MF", StringComparison.OrdinalIgnoreCase)
                    && !model.Format.Equals("GLB", StringComparison.OrdinalIgnoreCase)
                    && !model.Format.Equals("OBJ", StringComparison.OrdinalIgnoreCase)
                    && !model.Format.Equals("GLTF", StringComparison.OrdinalIgnoreCase)
                    && !model.Format.Equals("PLY", StringComparison.OrdinalIgnoreCase))
                {
                    failures.Add(model.Name + ": unsupported format");
                    continue;
                }

                ViewportHint.Text = models.Count == 1
                    ? "Loading " + model.Name + "..."
                    : $"Loading model {index + 1} of {models.Count}: {model.Name}...";
                // Progress is the share of files started before this one, e.g. the third of four
                // models reports 2 / 4 = 0.5.
                ShowBusy(
                    busyOwner,
                    models.Count == 1 ? "Loading model" : $"Loading model {index + 1} of {models.Count:N0}",
                    model.Name,
                    models.Count == 1 ? null : (double)index / models.Count);
                _viewModel.StatusText = "Loading geometry from " + model.FilePath + "...";

                try
                {
                    ModelGeometry geometry = await _sceneManager.LoadAsync(model.FilePath, cancellationToken);
                    if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;

                    // Vertices are flat x, y, z floats, so fewer than 9 values cannot describe
                    // even one triangle's three corners.
                    if (geometry.Vertices.Count < 9)
                    {
                        failures.Add(model.Name + ": no valid triangles");
                        continue;
                    }

                    // Dimensions are taken from the unscaled geometry, so the item keeps its
                    // native size and the user scale is applied only to preview parts and the
                    // printed-size rows.
                    ApplyMetadata(model, geometry);
                    double scale = ScaleFor(model.FilePath);
                    IReadOnlyList<ModelGeometry> previewParts = new ModelGeometry[] { ModelScaling.Scale(geometry, scale) };
                    if (model.Format.Equals("3MF", StringComparison.OrdinalIgnoreCase))
                    {
                        // For 3MF the whole-file geometry still drives metadata and triangle
                        // counts; the parts only replace the single preview mesh when there is
                        // more than one.
                        IReadOnlyList<ThreeMfPart> parts = await _threeMfLoader.LoadPartsAsync(model.FilePath, cancellationToken);
                        if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;

                        if (parts.Count > 1)
                        {
                            previewParts = parts.Select(part => ModelScaling.Scale(part.Geometry, scale)).ToArray();
                        }
                    }

                    loaded.Add((model, geometry, previewParts));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // Any other failure is recorded per file and the loop continues with the next
                    // model.
                    failures.Add(model.Name + ": " + exception.Message);
                }
            }

            if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;

            if (loaded.Count == 0)
            {
                ModelPreview.ClearModel();
                SyncRemovedParts();
                UpdateWireframeApproximationHint();
                ViewportHint.Text = "Preview unavailable";
                _viewModel.SetSelectedProperties([]);
                // Failures are joined with bullets so every skipped file and its reason appear in
                // one status line.
                _viewModel.StatusText = failures.Count == 0 ? "No valid models were selected." : string.Join("  •  ", failures);
                return;
            }

            if (loadVersion != _selectionLoadVersion) return;

            // Rebuilt on every successful load, mapping each file path to how many viewport parts
            // it was split into.
            _loadedPartCounts.Clear();
            ViewportModelInput[] viewportInputs = loaded.SelectMany(item =>
            {
                _loadedPartCounts[item.Model.FilePath] = item.Parts.Count;
                return item.Parts.Select((part, partIndex) =>
                {
                    // Offsets are looked up by part key, so parts the user moved keep their
                    // position when the same file is shown again; an unmoved key yields the
                    // default offset.
                    string key = ViewportPartKey(item.Model.FilePath, partIndex, item.Parts.Count);
                    var offset = _modelPlacementOffsets.GetValueOrDefault(key);
                    return new ViewportModelInput(key, part, offset.X, offset.Y, item.Model.FilePath);
                });
            }).ToArray();

            // Counting in long keeps the sum from overflowing int; e.g. models of 150,000 and
            // 200,000 triangles total 350,000.
            long triangleCount = loaded.Sum(item => item.Geometry.Indices.Count / 3L);
            ShowBusy(busyOwner, "Building the 3D view", $"{triangleCount:N0} triangles", models.Count == 1 ? null : 1);
            // Above 300,000 triangles the card is forced visible and the dispatcher yields once,
            // so the card renders before ShowModels occupies the UI thread.
            if (triangleCount > 300_000)
            {
                ShowBusyNow(busyOwner);
                await LetScreenDrawAsync();
                if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;
            }

            ModelPreview.ShowModels(viewportInputs);
            // Parts the user removed earlier are removed again right after being shown, keyed by
            // the same part keys.
            string[] removedKeys = viewportInputs.Select(input => input.Key).Where(_removedPartKeys.Contains).ToArray();
            if (removedKeys.Length != 0)
            {
                ModelPreview.RemoveItems(removedKeys, false);
            }

            SyncRemovedParts();
            UpdateWireframeApproximationHint();
            ViewportHint.Text = "Click: select  •  Drag: orbit  •  Shift+drag: move  •  Wheel: zoom  •  Double-click or F: focus";
            ViewportHint.ToolTip = "Click a model or contained 3MF part to select it and see its size; Ctrl+click selects several. Drag anywhere to orbit around the selection. Hold Shift and drag a part to move it on the bed (with the rest of the selection). Right- or middle-drag pans. The wheel zooms toward the pointer. Double-click an item or press F to focus it.";

            // The primary is matched by reference; if it failed to load, the default tuple has a
            // null Model and the properties panel is cleared instead.
            var primaryItem = loaded.FirstOrDefault(item => ReferenceEquals(item.Model, primary));
            if (primaryItem.Model is not null)
            {
                MeshAnalysis? meshAnalysis = null;
                ThreeMfPackageMetadata? threeMfMetadata = null;
                if (primaryItem.Model.Format.Equals("3MF", StringComparison.OrdinalIgnoreCase))
                {
                    _viewModel.StatusText = "Reading 3MF package metadata for " + primaryItem.Model.Name + "...";
                    // Task.Run gets CancellationToken.None so the work always starts; the real
                    // token goes to the analyzer, whose cancellation surfaces as
                    // OperationCanceledException caught below.
                    threeMfMetadata = await Task.Run(
                        () => ThreeMfPackageAnalyzer.Analyze(primaryItem.Model.FilePath, cancellationToken),
                        CancellationToken.None);
                }
                else
                {
                    _viewModel.StatusText = "Analyzing mesh properties for " + primaryItem.Model.Name + "...";
                    meshAnalysis = await Task.Run(
                        () => MeshAnalyzer.Analyze(primaryItem.Geometry, cancellationToken),
                        CancellationToken.None);
                }

                // Checked before writing properties, since a newer selection may have started
                // while analysis ran.
                if (cancellationToken.IsCancellationRequested || loadVersion != _selectionLoadVersion) return;

                SetProperties(primaryItem.Model, primaryItem.Geometry, meshAnalysis, threeMfMetadata);
            }
            else
            {
                _viewModel.SetSelectedProperties([]);
            }

            if (loadVersion != _selectionLoadVersion) return;

            int inputCount = viewportInputs.Length;
            // A single 3MF split into parts reports the part count, e.g. one file with 4 parts
            // gives "4 independently movable models".
            string message = loaded.Count == 1
                ? inputCount > 1
                    ? $"Loaded {loaded[0].Model.Name} — {inputCount:N0} independently movable models, {triangleCount:N0} triangles."
                    : $"Loaded {loaded[0].Model.Name} — {triangleCount:N0} triangles."
                : $"Loaded {loaded.Count:N0} models — {triangleCount:N0} total triangles.";
            if (failures.Count > 0)
            {
                message += $" Skipped {failures.Count:N0} model(s).";
            }

            _viewModel.StatusText = message;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            ViewportHint.Text = "Preview unavailable";
            _viewModel.StatusText = $"Could not load the selected models: {exception.Message}";
        }
        finally
        {
            // Uses the same owner string as ShowBusy, so it only hides the card if this load still
            // owns it.
            HideBusy($"load:{loadVersion}");
        }
    }

    /// <summary>
    /// Calls from the same owner update text and progress but keep the original start time and show
    /// time, so the elapsed clock runs across the whole load.
    /// </summary>
    private void ShowBusy(string owner, string title, string detail, double? progress = null, TimeSpan? showAfter = null, bool canContinue = false)
    {
        if (_busyOwner != owner)
        {
            _busyOwner = owner;
            _busyStarted = DateTime.UtcNow;
            _busyShowAt = _busyStarted + (showAfter ?? TimeSpan.Zero);
            // With a delay the card is collapsed until UpdateBusyCard sees the show time has
            // passed.
            if (showAfter is not null) BusyCard.Visibility = Visibility.Collapsed;
        }
        BusyTitle.Text = title;
        BusyDetail.Text = detail;
        BusyProgress.IsIndeterminate = progress is null;
        // Progress is clamped to 0..1 and scaled to the bar's Maximum, e.g. 0.25 on a bar with
        // Maximum 100 gives 25.
        if (progress is not null) BusyProgress.Value = Math.Clamp(progress.Value, 0, 1) * BusyProgress.Maximum;
        BusyContinueButton.Visibility = canContinue ? Visibility.Visible : Visibility.Collapsed;
        _busyTimer.Start();
        // Called at once so a card with no delay appears without waiting for a timer tick.
        UpdateBusyCard();
    }

    private void ShowBusyNow(string owner)
    {
        // Only the current owner can pull the show time forward; other owners are ignored.
        if (_busyOwner == owner) { _busyShowAt = DateTime.UtcNow; UpdateBusyCard(); }
    }

    private void HideBusy(string owner)
    {
        // A stale owner, such as an older load finishing late, leaves the current card alone.
        if (_busyOwner != owner) return;
        _busyOwner = null;
        _busyTimer.Stop();
        BusyCard.Visibility = Visibility.Collapsed;
    }

    private void UpdateBusyCard()
    {
        if (_busyOwner is null) return;
        DateTime now = DateTime.UtcNow;
        if (now >= _busyShowAt) BusyCard.Visibility = Visibility.Visible;
        TimeSpan elapsed = now - _busyStarted;
        // Elapsed time stays blank under two seconds, then shows minutes and seconds, e.g. 75
        // seconds becomes "1:15".
        BusyElapsed.Text = elapsed.TotalSeconds < 2 ? string.Empty : $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// TrySetResult lets repeated clicks do nothing once the continuation has already been
    /// released.
    /// </summary>
    private void BusyContinue_Click(object sender, RoutedEventArgs e) => _busyContinue?.TrySetResult();

    /// <summary>
    /// An empty callback queued at ContextIdle runs only after higher-priority layout and render
    /// work, so awaiting it lets pending drawing happen first.
    /// </summary>
    private Task LetScreenDrawAsync() =>
        Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle).Task;

    /// <summary>
    /// Computes the axis-aligned bounding box over x, y, z triples; the caller has already ensured
    /// at least one full triangle of vertices.
    /// </summary>
    private static void ApplyMetadata(ModelItem model, ModelGeometry geometry)
    {
        IReadOnlyList<float> vertices = geometry.Vertices;
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        double maxZ = double.NegativeInfinity;
        // The i + 2 bound stops before any trailing incomplete triple.
        for (int i = 0; i + 2 < vertices.Count; i += 3)
        {
            minX = Math.Min(minX, vertices[i]);
            maxX = Math.Max(maxX, vertices[i]);
            minY = Math.Min(minY, vertices[i + 1]);
            maxY = Math.Max(maxY, vertices[i + 1]);
            minZ = Math.Min(minZ, vertices[i + 2]);
            maxZ = Math.Max(maxZ, vertices[i + 2]);
        }

        model.WidthMm = maxX - minX;
        model.DepthMm = maxY - minY;
        model.HeightMm = maxZ - minZ;
        model.TriangleCount = geometry.Indices.Count / 3;
    }

    /// <summary>
    /// Builds the properties list for one model, with file rows first, then mesh-analysis rows for
    /// non-3MF formats or package rows for 3MF, and caches the result by path.
    /// </summary>
    private void SetProperties(ModelItem model, ModelGeometry geometry, MeshAnalysis? meshAnalysis, ThreeMfPackageMetadata? threeMfMetadata)
    {
        IReadOnlyList<float> vertices = geometry.Vertices;
        var properties = new List<ModelProperty>
        {
            new ModelProperty("File Name", Path.GetFileName(model.FilePath)),
            new ModelProperty("File Path", model.FilePath),
            new ModelProperty("File Size", model.DisplaySize),
            new ModelProperty("Modified Date", model.ModifiedLabel),
        };

        if (!model.Format.Equals("3MF", StringComparison.OrdinalIgnoreCase))
        {
            properties.AddRange(new ModelProperty[]
            {
                new ModelProperty("Triangle Count", model.TriangleCount?.ToString("N0") ?? "—"),
                new ModelProperty("Vertex Count", (vertices.Count / 3).ToString("N0")),
                new ModelProperty("Width / X", $"{model.WidthMm:0.#} mm"),
                new ModelProperty("Depth / Y", $"{model.DepthMm:0.#} mm"),
                new ModelProperty("Height / Z", $"{model.HeightMm:0.#} mm"),
                new ModelProperty("Bounding Box", model.DimensionsLabel),
                new ModelProperty("Surface Area", meshAnalysis is null ? "—" : $"{meshAnalysis.SurfaceAreaSquareMillimeters:N2} mm²"),
                new ModelProperty("Volume", meshAnalysis?.VolumeCubicMillimeters is double volume
                    ? $"{volume:N2} mm³"
                    : "Unavailable (mesh is open or inconsistently wound)"),
                new ModelProperty("Center of Mass / Centroid", FormatCentroid(meshAnalysis?.CentroidMillimeters)),
                new ModelProperty("Mesh Closed / Open", FormatMeshClosure(meshAnalysis)),
                new ModelProperty("Non-Manifold Edges", meshAnalysis?.NonManifoldEdgeCount.ToString("N0") ?? "—"),
                new ModelProperty("Normal Orientation", FormatNormalOrientation(meshAnalysis)),
                new ModelProperty("Degenerate Triangles", meshAnalysis?.DegenerateTriangleCount.ToString("N0") ?? "—"),
            });

            if (model.Format.Equals("STL", StringComparison.OrdinalIgnoreCase))
            {
                properties.Add(new ModelProperty("Binary or ASCII STL", "Detected automatically"));
            }
        }
        else
        {
            properties.AddRange(new ModelProperty[]
            {
                new ModelProperty("Model title / name", ValueOrFallback(threeMfMetadata?.Title, model.Name)),
                new ModelProperty("Description", ValueOrDash(threeMfMetadata?.Description)),
                new ModelProperty("Creator / author", ValueOrDash(threeMfMetadata?.Creator)),
                new ModelProperty("Creation date", ValueOrDash(threeMfMetadata?.Created)),
                new ModelProperty("Modification date", ValueOrFallback(threeMfMetadata?.Modified, model.ModifiedLabel)),
                new ModelProperty("Application that created it", ValueOrDash(threeMfMetadata?.Application)),
                new ModelProperty("Units", threeMfMetadata?.Units ?? "millimeter"),
                new ModelProperty("Multiple objects / parts", threeMfMetadata is null
                    ? "—"
                    : $"{threeMfMetadata.ObjectCount:N0} object(s), {threeMfMetadata.BuildItemCount:N0} build item(s)"),
                new ModelProperty("Object names / IDs", JoinOrDash(threeMfMetadata?.ObjectNames)),
                new ModelProperty("Mesh geometry", $"{vertices.Count / 3:N0} vertices, {geometry.Indices.Count / 3:N0} triangles"),
                new ModelProperty("Components / assemblies", threeMfMetadata is null
                    ? "—"
                    : $"{threeMfMetadata.ComponentCount:N0} component reference(s)"),
                new ModelProperty("Transformations", threeMfMetadata is null
                    ? "—"
                    : $"{threeMfMetadata.TransformCount:N0} explicit transform(s)"),
                new ModelProperty("Colors / materials", FormatMaterials(threeMfMetadata)),
                new ModelProperty("Textures", JoinOrCount(threeMfMetadata?.TextureNames, "texture")),
                new ModelProperty("Print metadata", JoinOrDash(threeMfMetadata?.PrintMetadata)),
                new ModelProperty("Thumbnail / preview", threeMfMetadata?.HasThumbnail == true
                    ? "Embedded thumbnail + generated locally"
                    : "Generated locally"),
                new ModelProperty("Relationships / custom metadata", FormatRelationships(threeMfMetadata)),
            });
        }

        double scale = ScaleFor(model.FilePath);
        // Scale rows appear only for a non-identity scale with all three dimensions known.
        if (!ModelScaling.IsIdentity(scale)
            && model.WidthMm is double width
            && model.DepthMm is double depth
            && model.HeightMm is double height)
        {
            // Inserted at positions 4 and 5, directly after the four file rows; e.g. scale 1.5 on
            // 20 x 10 x 5 mm shows "150%" and "30 x 15 x 7.5 mm".
            properties.Insert(4, new ModelProperty("Print scale", $"{scale * 100:0.##}%"));
            properties.Insert(5, new ModelProperty("Print size", $"{width * scale:0.#} x {depth * scale:0.#} x {height * scale:0.#} mm"));
        }

        _viewModel.SetSelectedProperties(properties);
        // Cached by file path as an array so later additions to the list do not alter the stored
        // rows.
        _modelPropertiesByPath[model.FilePath] = properties.ToArray();
        UpdateScaleControls(model);
    }

    /// <summary>
    /// A stored scale is used only when ModelScaling.IsValid accepts it; otherwise the model is
    /// treated as unscaled at 1.
    /// </summary>
    private double ScaleFor(string filePath) =>
        _modelScales.TryGetValue(filePath, out double scale) && ModelScaling.IsValid(scale) ? scale : 1;
}
