/*
 * Prepares model files to hand to a slicer, either as separate files (Prepare) or as a single
 * combined plate (PrepareCombined). In the per-file path, each distinct 3MF is first rebuilt into
 * a generic import package: unsafe and slicer-specific entries are dropped, content types and
 * relationships are pruned to match, and the model XML is streamed through a rewriter that adds
 * colour groups the file's colour intent needs. A second pass then writes a positioned copy for
 * any file with placement adjustments, or for every 3MF when a bed is given. Copies whose parts
 * have no per-triangle colours only get their item transforms patched; all other copies have their
 * geometry written out again by ThreeMfGroupWriter. Output goes to a fresh import directory,
 * created lazily in Prepare and always in PrepareCombined.
 */
using System.Globalization;
using System.Numerics;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Rendering.Loaders;
using ModelLibrary.Rendering.Scene;
using ModelLibrary.Rendering.Writers;

namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// Holds no state beyond the import root and two loaders, so one instance can serve repeated calls;
/// each call that writes files gets its own new subdirectory.
/// </summary>
public sealed class SlicerImportPreparationService
{
    /// <summary>
    /// Parent folder for every import directory that CreateImportDirectory makes.
    /// </summary>
    private readonly string _importRoot;
    private readonly SceneManager _sceneManager = SceneManager.CreateDefault();
    private readonly ThreeMfModelLoader _threeMfLoader = new();
    /// <summary>
    /// Namespace of the 3MF materials extension; colour groups written by CopyModelForSlicers use
    /// it with the "m" prefix.
    /// </summary>
    private const string MaterialsNamespace = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";
    /// <summary>
    /// Display colours handed out in turn by each method's local NextFallbackColor when a part has
    /// no colour of its own; the modulo wraps, so the ninth fallback part in a file gets the first
    /// colour again.
    /// </summary>
    private static readonly string[] FallbackDisplayColors =
    [
        "#4B9DE1", "#EC9148", "#66BE7E", "#B77DDA",
        "#E6C44A", "#52BEBE", "#E06178", "#9DA7B5"
    ];

    /// <summary>
    /// With no root given, imports go under the user's local application data folder.
    /// </summary>
    public SlicerImportPreparationService(string? importRoot = null)
    {
        _importRoot = importRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModelLibrary",
            "SlicerImports");
    }

    /// <summary>
    /// Runs the synchronous Prepare on the thread pool. The token passed to Task.Run only stops a
    /// task that has not started yet; once running, Prepare checks the token itself.
    /// </summary>
    public Task<PreparedSlicerModels> PrepareAsync(
        IReadOnlyList<string> modelPaths,
        SlicerHandoffMode handoffMode,
        IReadOnlyDictionary<string, SlicerModelPlacement>? placements = null,
        CancellationToken cancellationToken = default,
        SlicerBed? bed = null) => Task.Run(() => Prepare(modelPaths, handoffMode, placements, bed, cancellationToken), cancellationToken);

    /// <summary>
    /// Works in two passes over modelPaths. The first turns each distinct 3MF into an import
    /// package and fills prepared at the same index as its source. The second writes positioned
    /// copies and replaces those entries. Both passes depend on prepared keeping the same length
    /// and order as modelPaths.
    /// </summary>
    private PreparedSlicerModels Prepare(
        IReadOnlyList<string> modelPaths,
        SlicerHandoffMode handoffMode,
        IReadOnlyDictionary<string, SlicerModelPlacement>? placements,
        SlicerBed? bed,
        CancellationToken cancellationToken)
    {
        // Project handoff sends the original paths untouched, writes no files and reports zero
        // counts and no directory.
        if (handoffMode == SlicerHandoffMode.OpenProject)
            return new PreparedSlicerModels(modelPaths.ToArray(), 0, 0, null, 0);

        // Colour intents are read once per distinct 3MF path, ignoring case; the second pass looks
        // them up again by source path.
        var intents = modelPaths
            .Where(path => Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(path => path, ThreeMfColorIntentReader.Read, StringComparer.OrdinalIgnoreCase);
        // Takes the largest per-file count of distinct colours, not the sum: files with 3 and 2
        // colours give 3. With no 3MF files, DefaultIfEmpty makes it 0.
        var neededColorCount = intents.Values.Select(intent => intent.Colors.Distinct(StringComparer.OrdinalIgnoreCase).Count()).DefaultIfEmpty(0).Max();
        // Stays null until a file actually has to be written, so a run with nothing to write
        // creates no directory.
        string? directory = null;
        // Maps each source 3MF to its import package and fix count, so a path listed twice is
        // converted only once.
        var cache = new Dictionary<string, (string Path, int Fixes)>(StringComparer.OrdinalIgnoreCase);
        var prepared = new List<string>(modelPaths.Count);
        var importedFixes = 0;

        foreach (var path in modelPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                prepared.Add(path);
                continue;
            }

            if (!cache.TryGetValue(path, out var imported))
            {
                directory ??= CreateImportDirectory();
                var safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(path));
                // Numbers packages in creation order with two-digit padding, so the first is
                // "01-name.import.3mf"; the number also keeps apart two sources whose names
                // sanitise to the same text.
                var destination = Path.Combine(directory, $"{cache.Count + 1:D2}-{safeName}.import.3mf");
                var fixes = CreateGenericImportPackage(path, destination, cancellationToken);
                imported = (destination, fixes);
                cache.Add(path, imported);
                // Fixes are added once per distinct file, because repeat paths take the cached
                // entry and skip this block.
                importedFixes += fixes;
            }

            // Duplicates get the same package path, keeping prepared aligned index by index with
            // modelPaths.
            prepared.Add(imported.Path);
        }

        // Maps a source path to its positioned copy; it also marks which paths the second pass has
        // already handled.
        var preparedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fitsBed = true;
        for (var index = 0; index < modelPaths.Count; index++)
        {
            var sourcePath = modelPaths[index];
            if (preparedPaths.ContainsKey(sourcePath))
                continue;

            var placement = placements != null && placements.TryGetValue(sourcePath, out var configured)
                ? configured
                : new SlicerModelPlacement();
            // Nothing is written when the placement changes nothing and either there is no bed or
            // the file is not a 3MF; so with a bed, every 3MF gets a positioned copy even without
            // adjustments.
            if (!HasAdjustments(placement) && (bed is null || !Path.GetExtension(sourcePath).Equals(".3mf", StringComparison.OrdinalIgnoreCase)))
                continue;

            directory ??= CreateImportDirectory();
            var safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            // Numbered by count of positioned copies, separately from the import packages, and
            // suffixed so the two kinds never share a name in the shared directory.
            var destination = Path.Combine(directory, $"{preparedPaths.Count + 1:D2}-{safeName}_positioned.3mf");
            var geometries = new List<ModelGeometry>();
            var colors = new List<string>();
            var offsets = new List<Vector3>();
            var objectIds = new List<int>();
            var partMinimums = new List<Vector3?>();
            var fallbackIndex = 0;

            // The fallback index is reset for each source file, so every file starts its fallback
            // colours from the first entry.
            string NextFallbackColor() => FallbackDisplayColors[fallbackIndex++ % FallbackDisplayColors.Length];
            var baseOffset = new Vector3((float)placement.OffsetX, (float)placement.OffsetY, 0f);
            var scale = ScaleOf(placement);
            // For a 3MF this is the sanitised import package from the first pass; for any other
            // file it is still the original path.
            var importedPath = prepared[index];

            IReadOnlyList<ThreeMfPart>? parts = null;
            if (Path.GetExtension(sourcePath).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                // Parts are loaded from the original file, not the import package, and the call
                // blocks this thread-pool thread until it completes.
                parts = _threeMfLoader.LoadPartsAsync(sourcePath, cancellationToken).GetAwaiter().GetResult();
                // When no part has per-triangle colours, the package is copied with only its item
                // transforms changed, keeping the file's own materials. The Count check matters
                // because All is true on an empty list.
                if (parts.Count > 0 && parts.All(part => part.Geometry.TriangleColors is null))
                {
                    var bounds = parts.Select(part => ModelBounds.FromVertices(part.Geometry.Vertices)).ToArray();
                    // Unites the part bounds into one box for the whole model, so the arranger and
                    // a model-wide shown minimum treat the parts as one piece.
                    var source = new ModelBounds(bounds.Min(b => b.MinX), bounds.Min(b => b.MinY), bounds.Min(b => b.MinZ), bounds.Max(b => b.MaxX), bounds.Max(b => b.MaxY), bounds.Max(b => b.MaxZ));
                    var scaledBounds = ModelScaling.Scale(source, scale);
                    // Arranging a single box yields one offset, which then acts as the base
                    // position for every part.
                    var arrangedOffset = PlateArranger.ArrangeSideBySide([scaledBounds])[0];
                    var scaledPartBounds = bounds.Select(bounds => ModelScaling.Scale(bounds, scale)).ToArray();
                    // Each part's move comes from, in order: its own shown minimum, measured from
                    // the part's scaled minimum; the model's shown minimum, measured from the
                    // whole model's minimum; or the arranged offset plus the part's offset, else
                    // the model's. A part with scaled minimum (10, 5, 0) and shown minimum (0, 0,
                    // 0) gets a move of (-10, -5, 0).
                    var moves = scaledPartBounds.Select((bounds, partIndex) =>
                    {
                        var part = placement.Parts is { } configuredParts && partIndex < configuredParts.Count ? configuredParts[partIndex] : null;
                        return part?.ShownMin is { } shownMin
                            ? shownMin - MinOf(bounds)
                            : placement.ShownMin is { } resultMin
                                ? resultMin - MinOf(scaledBounds)
                                : arrangedOffset + new Vector3((float)(part?.OffsetX ?? placement.OffsetX), (float)(part?.OffsetY ?? placement.OffsetY), 0);
                    }).ToArray();
                    if (bed is not null)
                    {
                        // Removed parts are left out of bed fitting and keep their unshifted move;
                        // their items are dropped from the copy anyway.
                        var movableIndexes = Enumerable.Range(0, moves.Length).Where(index => !IsRemoved(placement, index)).ToArray();
                        // Shifts each move by the bed centre. The array is handed to FitOnBed, and
                        // the values it holds afterwards are what get written back into moves.
                        var centers = movableIndexes.Select(index => moves[index] + bed.Center).ToArray();
                        fitsBed &= PlateArranger.FitOnBed(centers, movableIndexes.Select(index => scaledPartBounds[index]).ToArray(), movableIndexes, bed.Size.X, bed.Size.Y);
                        for (var movableIndex = 0; movableIndex < movableIndexes.Length; movableIndex++)
                            moves[movableIndexes[movableIndex]] = centers[movableIndex];
                    }
                    // The moves array is indexed like the loaded parts; each part's item index
                    // pairs its move and removal with its item.
                    CreatePositionedThreeMf(importedPath, destination, placement, scale, moves, parts.Select(part => part.ItemIndex).ToArray(), cancellationToken);
                    // Records the copy and skips the regeneration path below, which would
                    // otherwise write the same destination a second time.
                    preparedPaths.Add(sourcePath, destination);
                    continue;
                }
            }

            // Each part appends to geometries, colours, file colours, minimums, offsets and ids
            // together. The writer relies on these lists staying the same length and order.
            var fileColors = new List<string?>();
            // A non-3MF file becomes one entry with a fallback colour and a null file colour, so
            // it has no real material colour.
            if (!Path.GetExtension(sourcePath).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                geometries.Add(ModelScaling.Scale(_sceneManager.LoadAsync(sourcePath, cancellationToken).GetAwaiter().GetResult(), scale));
                colors.Add(NextFallbackColor());
                fileColors.Add(null);
                partMinimums.Add(placement.ShownMin);
                offsets.Add(baseOffset);
                objectIds.Add(0);
            }
            else
            {
                // Always present, because intents holds every 3MF path in modelPaths.
                var intent = intents[sourcePath];
                // Reuses the parts already loaded by the branch above when it ran and found
                // triangle colours.
                parts ??= _threeMfLoader.LoadPartsAsync(sourcePath, cancellationToken).GetAwaiter().GetResult();
                // With no parts, the whole import package is loaded as a single mesh and treated
                // as one part.
                if (parts.Count == 0)
                {
                    geometries.Add(ModelScaling.Scale(_sceneManager.LoadAsync(importedPath, cancellationToken).GetAwaiter().GetResult(), scale));
                    colors.Add(intent.PrimaryColor ?? NextFallbackColor());
                    // A null file colour means no real material colour exists. The fallback
                    // colour is then used only for display.
                    fileColors.Add(intent.PrimaryColor);
                    partMinimums.Add(placement.ShownMin);
                    offsets.Add(baseOffset);
                    objectIds.Add(0);
                }
                else
                    for (var partIndex = 0; partIndex < parts.Count; partIndex++)
                    {
                        // The skip comes before any Add, so a removed part leaves no entry in any
                        // list and the lists stay aligned.
                        if (IsRemoved(placement, partIndex))
                            continue;
                        var part = parts[partIndex];
                        geometries.Add(ModelScaling.Scale(part.Geometry, scale));
                        var color = PartColor(part, intent);
                        colors.Add(color ?? NextFallbackColor());
                        fileColors.Add(color);
                        var configuredPart = placement.Parts is { } configuredParts && partIndex < configuredParts.Count ? configuredParts[partIndex] : null;
                        // A model-wide shown minimum is applied to the part only when the file has
                        // exactly one part; with several parts, only per-part minimums apply.
                        partMinimums.Add(configuredPart?.ShownMin ?? (parts.Count == 1 ? placement.ShownMin : null));
                        // A configured part replaces the model's base offset completely instead of
                        // adding to it.
                        offsets.Add(configuredPart is null ? baseOffset : new Vector3((float)configuredPart.OffsetX, (float)configuredPart.OffsetY, 0));
                        // Every part in a per-file copy shares object id 0, unlike
                        // PrepareCombined, which uses the model's index in the input list.
                        objectIds.Add(0);
                    }
            }

            // The writer's bed result is ANDed in, so one copy that does not fit makes FitsBed
            // false for the whole run.
            fitsBed &= ThreeMfGroupWriter.Write(destination, geometries, colors, offsets, objectIds, fileColors, bed?.Size, partMinimums);
            preparedPaths.Add(sourcePath, destination);
        }

        // Replaces every entry of a source that got a positioned copy, including each duplicate of
        // it.
        if (preparedPaths.Count > 0)
            for (var index = 0; index < modelPaths.Count; index++)
                if (preparedPaths.TryGetValue(modelPaths[index], out var positioned))
                    prepared[index] = positioned;
        // The package count is the number of distinct 3MF sources converted; directory is null
        // when nothing was written.
        return new PreparedSlicerModels(prepared, cache.Count, importedFixes, directory, neededColorCount) { FitsBed = fitsBed };
    }

    /// <summary>
    /// Like PrepareAsync, only a task that has not started yet is cancelled by Task.Run; the work
    /// itself checks the token.
    /// </summary>
    public Task<PreparedSlicerModels> PrepareCombinedAsync(
        IReadOnlyList<string> modelPaths,
        IReadOnlyDictionary<string, SlicerModelPlacement>? placements = null,
        CancellationToken cancellationToken = default,
        SlicerBed? bed = null)
        => Task.Run(() => PrepareCombined(modelPaths, placements, bed, cancellationToken), cancellationToken);

    /// <summary>
    /// Builds one 3MF holding every listed model, written by ThreeMfGroupWriter with no
    /// import-package step, so the fix count is always 0. Each model's index in modelPaths is its
    /// object id, so a repeated path adds a separate object. The colour count returned is the size
    /// of a union of display, intent and per-triangle palette colours.
    /// </summary>
    private PreparedSlicerModels PrepareCombined(
        IReadOnlyList<string> modelPaths,
        IReadOnlyDictionary<string, SlicerModelPlacement>? placements,
        SlicerBed? bed,
        CancellationToken cancellationToken)
    {
        var geometries = new List<ModelGeometry>();
        var colors = new List<string>();
        var fileColors = new List<string?>();
        var offsets = new List<Vector3>();
        var objectIds = new List<int>();
        var partMinimums = new List<Vector3?>();
        var projectPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var requiredColors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var loadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fallbackIndex = 0;
        string NextFallbackColor() => FallbackDisplayColors[fallbackIndex++ % FallbackDisplayColors.Length];

        for (var objectId = 0; objectId < modelPaths.Count; objectId++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourcePath = modelPaths[objectId];
            var placement = placements != null && placements.TryGetValue(sourcePath, out var configured)
                ? configured
                : new SlicerModelPlacement();
            var baseOffset = new Vector3((float)placement.OffsetX, (float)placement.OffsetY, 0f);
            var scale = ScaleOf(placement);
            // Only the first occurrence of a path keeps its shown minimums; later copies pass
            // null, so they are not given the same fixed position.
            var uniqueObject = loadedPaths.Add(sourcePath);

            if (!Path.GetExtension(sourcePath).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                geometries.Add(ModelScaling.Scale(_sceneManager.LoadAsync(sourcePath, cancellationToken).GetAwaiter().GetResult(), scale));
                var color = NextFallbackColor();
                colors.Add(color);
                fileColors.Add(null);
                partMinimums.Add(uniqueObject ? placement.ShownMin : null);
                requiredColors.Add(color);
                offsets.Add(baseOffset);
                objectIds.Add(objectId);
                continue;
            }

            // Collects distinct 3MF sources; their count is returned as the project count.
            projectPaths.Add(sourcePath);
            var intent = ThreeMfColorIntentReader.Read(sourcePath);
            foreach (var color in intent.Colors)
                requiredColors.Add(color);
            var parts = _threeMfLoader.LoadPartsAsync(sourcePath, cancellationToken).GetAwaiter().GetResult();
            if (parts.Count == 0)
            {
                // Unlike Prepare, the fallback mesh is loaded from the original file, because no
                // import package exists here.
                geometries.Add(ModelScaling.Scale(_sceneManager.LoadAsync(sourcePath, cancellationToken).GetAwaiter().GetResult(), scale));
                var color = intent.PrimaryColor ?? NextFallbackColor();
                colors.Add(color);
                fileColors.Add(intent.PrimaryColor);
                partMinimums.Add(uniqueObject ? placement.ShownMin : null);
                requiredColors.Add(color);
                offsets.Add(baseOffset);
                objectIds.Add(objectId);
                continue;
            }

            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                if (IsRemoved(placement, partIndex))
                    continue;
                var part = parts[partIndex];
                geometries.Add(ModelScaling.Scale(part.Geometry, scale));
                var color = PartColor(part, intent);
                var displayColor = color ?? NextFallbackColor();
                colors.Add(displayColor);
                fileColors.Add(color);
                requiredColors.Add(displayColor);
                // Colours painted on individual triangles also count as required, converted to the
                // same hex form as the part colours.
                if (part.Geometry.TriangleColors is { } local)
                    foreach (var localColor in local.Palette)
                        requiredColors.Add(ToHex(localColor));
                var configuredPart = placement.Parts is { } configuredParts && partIndex < configuredParts.Count ? configuredParts[partIndex] : null;
                // Same minimum rules as in Prepare, except that a repeated path gets none at all.
                partMinimums.Add(uniqueObject
                    ? configuredPart?.ShownMin ?? (parts.Count == 1 ? placement.ShownMin : null)
                    : null);
                offsets.Add(configuredPart is null ? baseOffset : new Vector3((float)configuredPart.OffsetX, (float)configuredPart.OffsetY, 0f));
                objectIds.Add(objectId);
            }
        }

        // The directory and file are created even for an empty input list.
        var directory = CreateImportDirectory();
        var path = Path.Combine(directory, "combined-plate.3mf");
        var fitsBed = ThreeMfGroupWriter.Write(path, geometries, colors, offsets, objectIds, fileColors, bed?.Size, partMinimums);
        return new PreparedSlicerModels([path], projectPaths.Count, 0, directory, requiredColors.Count) { FitsBed = fitsBed };
    }

    /// <summary>
    /// Copies a 3MF archive entry by entry, rewriting only the root model part: each build item's
    /// transform is scaled and moved, then items of removed parts are deleted. partItems[i] is the
    /// item index of loaded part i, which is how moves and removals find their items.
    /// </summary>
    private static void CreatePositionedThreeMf(string sourcePath, string destinationPath, SlicerModelPlacement placement, double scale, IReadOnlyList<Vector3> moves, int[] partItems, CancellationToken cancellationToken)
    {
        // A leftover file at the destination is deleted first, so the archive is built new.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);
        using var source = ZipFile.OpenRead(sourcePath);
        using var destination = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
        foreach (var entry in source.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var output = destination.CreateEntry(entry.FullName, CompressionLevel.Optimal);
            output.LastWriteTime = entry.LastWriteTime;
            // Directory entries have an empty Name; they are recreated but have no content to
            // copy.
            if (entry.Name.Length == 0)
                continue;
            using var input = entry.Open();
            using var write = output.Open();
            // Only the root model part holds the build items; any other model part is copied
            // unchanged.
            if (!Normalize(entry.FullName).Equals("3D/3dmodel.model", StringComparison.OrdinalIgnoreCase))
            {
                input.CopyTo(write);
                continue;
            }

            var document = XDocument.Load(input, LoadOptions.PreserveWhitespace);
            // Moves are treated as millimetres and divided by the model unit's size in
            // millimetres; in an inch model a 25.4 move becomes 1.
            var unitScale = ModelUnitScale((string?)document.Root?.Attribute("unit"));
            // Items are collected in document order, which is the order that part item indexes
            // refer to.
            var items = document.Descendants().Where(element => element.Name.LocalName == "item").ToArray();
            for (var index = 0; index < items.Length; index++)
            {
                // Multiplying all twelve values, translation included, scales the item about the
                // build origin, not about its own position.
                var matrix = ParseTransform((string?)items[index].Attribute("transform"));
                if (!ModelScaling.IsIdentity(scale))
                    for (var matrixIndex = 0; matrixIndex < matrix.Length; matrixIndex++) matrix[matrixIndex] *= (float)scale;
                // Items that the loader skips as empty have no part, and so no move.
                var partIndex = Array.IndexOf(partItems, index);
                var move = partIndex >= 0 && partIndex < moves.Count ? moves[partIndex] : Vector3.Zero;
                // Values 9, 10 and 11 of the 3MF 3x4 matrix hold the translation.
                matrix[9] += move.X / unitScale;
                matrix[10] += move.Y / unitScale;
                matrix[11] += move.Z / unitScale;
                // Round-trip format and invariant culture keep full float precision and a dot as
                // decimal separator.
                items[index].SetAttributeValue("transform", string.Join(' ', matrix.Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
            }

            // Removal runs after the transform loop so item indexes still line up with the parts.
            for (var index = 0; index < items.Length; index++)
                if (Array.IndexOf(partItems, index) is >= 0 and var partIndex && IsRemoved(placement, partIndex)) items[index].Remove();
            // Saving without formatting keeps the preserved whitespace as it was loaded.
            document.Save(write, SaveOptions.DisableFormatting);
        }
    }

    private static Vector3 MinOf(ModelBounds bounds) => new(bounds.MinX, bounds.MinY, bounds.MinZ);

    /// <summary>
    /// Returns twelve values for a 3MF transform, or the identity when the attribute is missing,
    /// has any other count of values, or has any value that will not parse.
    /// </summary>
    private static float[] ParseTransform(string? transform)
    {
        var identity = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
        if (string.IsNullOrWhiteSpace(transform)) return identity;
        // A null separator array splits on any whitespace, and empty entries from runs of spaces
        // are dropped.
        var parts = transform.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != identity.Length) return identity;
        var values = new float[identity.Length];
        for (var index = 0; index < values.Length; index++)
            if (!float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index])) return identity;
        return values;
    }

    /// <summary>
    /// Millimetres per model unit; "millimeter", an unknown unit or a missing attribute gives 1.
    /// </summary>
    private static float ModelUnitScale(string? unit) => unit?.ToLowerInvariant() switch
    {
        "inch" => 25.4f,
        "foot" => 304.8f,
        "meter" => 1000f,
        "centimeter" => 10f,
        "micron" => 0.001f,
        _ => 1f
    };

    /// <summary>
    /// An invalid scale counts as 1, so it neither changes geometry nor counts as an adjustment.
    /// </summary>
    private static double ScaleOf(SlicerModelPlacement placement)
        => ModelScaling.IsValid(placement.Scale) ? placement.Scale : 1;
    /// <summary>
    /// Offsets under 0.0001 count as none. Shown minimums are not checked here, so a placement that
    /// only sets one does not cause a copy by itself.
    /// </summary>
    private static bool HasAdjustments(SlicerModelPlacement placement)
        => !ModelScaling.IsIdentity(ScaleOf(placement))
            || Math.Abs(placement.OffsetX) > .0001
            || Math.Abs(placement.OffsetY) > .0001
            || placement.Parts?.Any(part => part.Removed || Math.Abs(part.OffsetX) > .0001 || Math.Abs(part.OffsetY) > .0001) == true;

    /// <summary>
    /// Precedence: the mesh's own colour, which the loader reads from the part's own colour group,
    /// then the file's primary colour.
    /// </summary>
    private static string? PartColor(ThreeMfPart part, ThreeMfColorIntent intent)
        => part.Geometry.Color is { } color
            ? ToHex(color)
            : intent.PrimaryColor;

    /// <summary>
    /// Alpha is dropped and each channel is two upper-case hex digits: (255, 128, 0) gives
    /// "#FF8000".
    /// </summary>
    private static string ToHex(ModelColor color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// A part index past the configured list is never removed.
    /// </summary>
    private static bool IsRemoved(SlicerModelPlacement placement, int partIndex)
        => placement.Parts is { } parts && partIndex < parts.Count && parts[partIndex].Removed;

    /// <summary>
    /// The UTC timestamp orders the folders and the GUID keeps two calls within the same second
    /// apart.
    /// </summary>
    private string CreateImportDirectory()
    {
        Directory.CreateDirectory(_importRoot);
        var directory = Path.Combine(_importRoot, $"import-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns the number of fixes: entries dropped as unsafe or slicer-specific, plus content-type
    /// overrides and relationships pruned to match. Model rewrites are not counted. The source's
    /// colour intent is read before the archive is opened and drives the model rewrite.
    /// </summary>
    internal static int CreateGenericImportPackage(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Selected 3MF file was not found.", sourcePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var fixes = 0;
        var intent = ThreeMfColorIntentReader.Read(sourcePath);

        using var source = ZipFile.OpenRead(sourcePath);
        // All model parts are scanned before writing so that new colour-group ids start above
        // every numeric id in the package, and so each model's mesh objects are known before its
        // XML is streamed.
        var (firstFreeId, meshObjectsByModel) = ScanModels(source);
        using var destination = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
        foreach (var entry in source.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rooted paths, colons and ".." segments are skipped without writing anything, and
            // counted as a fix.
            if (!IsSafeArchivePath(entry.FullName))
            {
                fixes++;
                continue;
            }

            var normalized = Normalize(entry.FullName);
            if (ShouldRemove(normalized))
            {
                fixes++;
                continue;
            }

            // Entries are written under their normalised name, which is also the key ScanModels
            // used.
            var output = destination.CreateEntry(normalized, CompressionLevel.Optimal);
            output.LastWriteTime = entry.LastWriteTime;
            if (entry.Name.Length == 0) continue;

            using var input = entry.Open();
            using var write = output.Open();
            if (normalized.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                fixes += CopySanitizedContentTypes(input, write);
            else if (normalized.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                fixes += CopySanitizedRelationships(normalized, input, write);
            else if (normalized.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
                CopyModelForSlicers(input, write, intent, firstFreeId, meshObjectsByModel.GetValueOrDefault(normalized) ?? []);
            else
                input.CopyTo(write);
        }

        return fixes;
    }

    /// <summary>
    /// Returns one more than the largest numeric id attribute found in any safe model part, or 1
    /// when there is none; ids 1 to 7 give 8. It also lists, per model part, the ids of objects
    /// that contain a mesh.
    /// </summary>
    private static (int FirstFreeId, Dictionary<string, HashSet<string>> MeshObjects) ScanModels(ZipArchive source)
    {
        var maximumId = 0;
        var meshObjectsByModel = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in source.Entries)
        {
            if (!entry.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase) || !IsSafeArchivePath(entry.FullName))
                continue;

            // Keyed by the normalised entry name, matching the lookup in
            // CreateGenericImportPackage.
            var meshObjects = meshObjectsByModel[Normalize(entry.FullName)] = new HashSet<string>(StringComparer.Ordinal);
            using var input = entry.Open();
            // Whitespace is ignored and DTDs are refused; this scan only reads element names and
            // attributes.
            using var reader = XmlReader.Create(input, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit });
            string? objectId = null;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                // Vertex and triangle elements are passed over without reading attributes; they
                // make up most elements in a mesh.
                if (reader.LocalName is "vertex" or "triangle") continue;
                // Tracks the most recently opened object, so a mesh that follows is credited to
                // it.
                if (reader.LocalName == "object") objectId = reader.GetAttribute("id");
                if (reader.LocalName == "mesh" && objectId != null) meshObjects.Add(objectId);
                if (int.TryParse(reader.GetAttribute("id"), out var id)) maximumId = Math.Max(maximumId, id);
            }
        }
        return (maximumId + 1, meshObjectsByModel);
    }

    /// <summary>
    /// Streams one model part from reader to writer, copying nodes as they are and changing only a
    /// few. Slicer metadata is dropped. Each base material group is copied and followed by a colour
    /// group of its display colours, with pid references moved to the new group. With project
    /// filament colours, a colour group of those colours opens the resources, paint_color
    /// attributes are dropped, and triangles and mesh objects are pointed at that group.
    /// </summary>
    private static void CopyModelForSlicers(Stream input, Stream output, ThreeMfColorIntent intent, int firstFreeId, IReadOnlySet<string> meshObjects)
    {
        var projectedResourceId = firstFreeId;
        var remappedResourceIds = new Dictionary<string, string>(StringComparer.Ordinal);
        string? projectedGroupId = null;
        var culture = CultureInfo.InvariantCulture;
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        using var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });

        // New group ids come from projectedResourceId, which starts at the package's first free id
        // and rises for each group written.
        void WriteColorGroup(string groupId, IEnumerable<string> colors)
        {
            writer.WriteStartElement("m", "colorgroup", MaterialsNamespace);
            writer.WriteAttributeString("id", groupId);
            foreach (var color in colors)
            {
                writer.WriteStartElement("m", "color", MaterialsNamespace);
                writer.WriteAttributeString("color", color);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        // Moves onto the first node. Skip and ReadFrom already advance the reader, so only the
        // generic branch calls Read at the end of its turn.
        reader.Read();
        while (!reader.EOF)
        {
            // Metadata named Application or with a colon in its name is dropped together with its
            // content.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "metadata" && reader.GetAttribute("name") is { } metadataName && (metadataName.Equals("Application", StringComparison.OrdinalIgnoreCase) || metadataName.Contains(':')))
            {
                reader.Skip();
                continue;
            }
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "basematerials")
            {
                // ReadFrom consumes the whole element, and the colour group is written right after
                // it as a sibling. With base materials id 3 and a first free id of 10, the group
                // gets id 10 and a later pid="3" is written as pid="10".
                var materialGroup = (XElement)XNode.ReadFrom(reader);
                materialGroup.WriteTo(writer);
                if (materialGroup.Attribute("id")?.Value is { } materialGroupId)
                {
                    var groupId = (projectedResourceId++).ToString(culture);
                    remappedResourceIds[materialGroupId] = groupId;
                    WriteColorGroup(groupId, materialGroup.Elements()
                        .Where(element => element.Name.LocalName == "base")
                        .Select(element => ThreeMfColorIntentReader.NormalizeColor((string?)element.Attribute("displaycolor")) ?? ThreeMfColorIntentReader.UnreadableColor));
                }
            }
            else
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var localName = reader.LocalName;
                        // Taken before moving through the attributes; an empty element has no
                        // EndElement node, so it is closed explicitly below.
                        var isEmpty = reader.IsEmptyElement;
                        writer.WriteStartElement(reader.Prefix, localName, reader.NamespaceURI);
                        string? originalObjectId = null, paintColor = null;
                        bool hadMatchingPaintAttribute = false, hasMaterialNamespace = false;
                        while (reader.MoveToNextAttribute())
                        {
                            var value = reader.Value;
                            // Notes an existing m prefix declaration so the model element is not
                            // given a second one.
                            if (reader.Prefix == "xmlns" && reader.LocalName == "m") hasMaterialNamespace = true;
                            // Only unprefixed attributes take part in the id, paint and property
                            // checks.
                            if (reader.NamespaceURI.Length == 0)
                            {
                                switch (reader.LocalName)
                                {
                                    case "id": originalObjectId = value; break;
                                    case "paint_color":
                                        paintColor = value;
                                        // With project filament colours, the paint value is
                                        // remembered for slot decoding but the attribute itself is
                                        // not written.
                                        if (intent.FromProjectFilaments) continue;
                                        break;
                                    // The first pid case matches only ids of remapped base
                                    // materials; any other pid, or a p1, just marks the element as
                                    // already having its own property, which stops colour
                                    // assignment below.
                                    case "pid" when remappedResourceIds.TryGetValue(value, out var remappedGroupId): value = remappedGroupId; hadMatchingPaintAttribute = true; break;
                                    case "pid" or "p1": hadMatchingPaintAttribute = true; break;
                                }
                            }
                            writer.WriteAttributeString(reader.Prefix, reader.LocalName, reader.NamespaceURI, value);
                        }
                        reader.MoveToElement();
                        // Added after the attributes so colour groups with the m prefix resolve
                        // even when the file never declared the namespace.
                        if (localName == "model" && !hasMaterialNamespace) writer.WriteAttributeString("xmlns", "m", null, MaterialsNamespace);
                        // Paint slots are 1-based positions in the intent's colours, while p1 is
                        // 0-based: slot 2 becomes p1="1". Slot 0 or a slot past the colour list
                        // leaves the triangle unchanged.
                        if (projectedGroupId != null && localName == "triangle" && !hadMatchingPaintAttribute && PaintColorDecoder.Decode(paintColor) is var slot && slot > 0 && slot <= intent.Colors.Count)
                        {
                            writer.WriteAttributeString("pid", projectedGroupId);
                            writer.WriteAttributeString("p1", (slot - 1).ToString(culture));
                        }
                        else if (projectedGroupId != null && localName == "object" && !hadMatchingPaintAttribute && originalObjectId != null && meshObjects.Contains(originalObjectId) && int.TryParse(originalObjectId, out var originalId))
                        {
                            var colorIndex = intent.PartColorIndexes.TryGetValue(originalId, out var exact)
                                ? exact
                                : intent.ObjectColorIndexes.TryGetValue(originalId, out var inherited) ? inherited : 0;
                            writer.WriteAttributeString("pid", projectedGroupId);
                            writer.WriteAttributeString("pindex", colorIndex.ToString(culture));
                        }
                        else if (localName == "resources" && intent.FromProjectFilaments)
                        {
                            var groupId = (projectedResourceId++).ToString(culture);
                            projectedGroupId = groupId;
                            WriteColorGroup(groupId, intent.Colors);
                        }
                        if (isEmpty) writer.WriteEndElement();
                        break;
                    // The full form is used so end tags are written as they are read.
                    case XmlNodeType.EndElement: writer.WriteFullEndElement(); break;
                    case XmlNodeType.Text: writer.WriteString(reader.Value); break;
                    case XmlNodeType.CDATA: writer.WriteCData(reader.Value); break;
                    case XmlNodeType.Whitespace: case XmlNodeType.SignificantWhitespace: writer.WriteWhitespace(reader.Value); break;
                    case XmlNodeType.Comment: writer.WriteComment(reader.Value); break;
                }
                reader.Read();
            }
        }
    }

    /// <summary>
    /// Removes Override entries for parts that the package no longer holds and returns how many
    /// were removed; Default entries are kept.
    /// </summary>
    private static int CopySanitizedContentTypes(Stream input, Stream output)
    {
        var document = XDocument.Load(input, LoadOptions.PreserveWhitespace);
        var removed = document.Descendants()
            .Where(element => element.Name.LocalName == "Override")
            .Where(element => ShouldRemove(Normalize((string?)element.Attribute("PartName") ?? string.Empty)))
            .ToArray();
        foreach (var element in removed) element.Remove();
        document.Save(output, SaveOptions.DisableFormatting);
        return removed.Length;
    }

    /// <summary>
    /// Resolves each internal relationship target against the folder the relationship file
    /// describes and removes those pointing at dropped parts. External targets are never removed.
    /// </summary>
    private static int CopySanitizedRelationships(string relationshipEntryName, Stream input, Stream output)
    {
        var document = XDocument.Load(input, LoadOptions.PreserveWhitespace);
        var baseDirectory = RelationshipBaseDirectory(relationshipEntryName);
        var removed = document.Descendants()
            .Where(element => element.Name.LocalName == "Relationship")
            .Where(element => !string.Equals((string?)element.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
            .Where(element =>
            {
                var target = (string?)element.Attribute("Target") ?? string.Empty;
                return ShouldRemove(ResolvePackagePath(baseDirectory, target));
            })
            .ToArray();
        foreach (var element in removed) element.Remove();
        document.Save(output, SaveOptions.DisableFormatting);
        return removed.Length;
    }

    /// <summary>
    /// "3D/_rels/3dmodel.model.rels" gives "3D". The root "_rels/.rels" has no slash before
    /// "_rels", so it gives the empty string, which is the package root.
    /// </summary>
    private static string RelationshipBaseDirectory(string relationshipEntryName)
    {
        var marker = "/_rels/";
        var index = relationshipEntryName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? relationshipEntryName[..index] : string.Empty;
    }

    /// <summary>
    /// Rooted targets are taken as package paths; relative ones are joined onto the base, with "."
    /// ignored and ".." removing the last segment but never going above the root. Base "3D" with
    /// "../Metadata/a.png" gives "Metadata/a.png".
    /// </summary>
    private static string ResolvePackagePath(string baseDirectory, string target)
    {
        if (target.StartsWith('/') || target.StartsWith('\\')) return Normalize(target);
        var segments = baseDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var part in Normalize(target).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
            }
            else segments.Add(part);
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// Drops slicer-specific parts: anything under Metadata or Auxiliaries, G-code and settings
    /// file types, and file names that mention slicer settings or toolpaths.
    /// </summary>
    private static bool ShouldRemove(string normalizedPath)
    {
        var path = Normalize(normalizedPath);
        if (path.StartsWith("Metadata/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("Auxiliaries/", StringComparison.OrdinalIgnoreCase))
            return true;

        var extension = Path.GetExtension(path);
        if (extension.Equals(".gcode", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".bgcode", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".config", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ini", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            return true;

        var fileName = Path.GetFileName(path);
        return fileName.Contains("project_settings", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("print_settings", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("slice_info", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("model_settings", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("toolpath", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects blank names, rooted paths, any colon, and any ".." segment whether separated by
    /// slashes or backslashes.
    /// </summary>
    private static bool IsSafeArchivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':'))
            return false;
        return !path.Replace('\\', '/').Split('/', StringSplitOptions.None).Any(segment => segment == "..");
    }

    /// <summary>
    /// Each character not allowed in a file name becomes an underscore; a name left empty after
    /// trimming becomes "model".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(name.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return safe.Length > 0 ? safe : "model";
    }

    /// <summary>
    /// Turns backslashes into slashes and strips leading slashes, giving package paths with no
    /// root.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
