/*
 * Reads a 3MF zip package and turns its build items into flattened triangle geometry: one merged
 * mesh, or one mesh per build item. OpenPackage indexes the zip entries, finds the root model part
 * and fixes the build-item list. BuildGeometry then walks each item's object and its components
 * recursively through AppendMesh, which applies the accumulated transforms and gathers textures
 * and per-triangle paint states. Colours come from material and colour resources, the object's own
 * properties, or slicer project data. PackageContext keeps the archive open and caches each parsed
 * part, so every step must finish before the context is disposed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

public sealed class ThreeMfModelLoader : IModelLoader
{
    /// <summary>
    /// Six colours cycled by filament number when the slicer project gives no colour for a
    /// filament; filament 1 maps to the first entry and filament 7 wraps back to it.
    /// </summary>
    private static readonly ModelColor[] PaintFallbackColors =
    {
        new(75, 157, 225, 255), new(236, 145, 72, 255), new(102, 190, 126, 255),
        new(183, 125, 218, 255), new(230, 196, 74, 255), new(82, 190, 190, 255)
    };
    /// <summary>
    /// Namespace URIs used to accept only elements and attributes from the expected core,
    /// production, materials and slicer vocabularies.
    /// </summary>
    private const string CoreNamespace = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    private const string ProductionNamespace = "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";
    private const string MaterialsNamespace = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";
    private const string SlicerNamespace = "http://schemas.slic3r.org/3mf/2017/06";
    /// <summary>
    /// Usual location of the root model part; OpenPackage falls back to the first entry ending in
    /// .model when this one is absent.
    /// </summary>
    private const string RootEntryName = "3D/3dmodel.model";

    /// <summary>
    /// Decides by extension alone; the file contents are not inspected until loading.
    /// </summary>
    public bool CanLoad(string path) => Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The token is not passed to Task.Run, so cancellation produces an empty geometry rather than
    /// a cancelled task; a circular component reference still faults the task with
    /// InvalidDataException.
    /// </summary>
    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => Load(path, cancellationToken));

    /// <summary>
    /// Produces one part per build item that yields triangles, or an empty list if cancelled at any
    /// point.
    /// </summary>
    public Task<IReadOnlyList<ThreeMfPart>> LoadPartsAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => LoadParts(path, cancellationToken));

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        using var context = OpenPackage(path, cancellationToken);
        if (context is null)
            return EmptyGeometry();

        // All build items are merged into one mesh; an empty result means no triangles or
        // cancellation, and it is returned unchanged.
        var geometry = BuildGeometry(context, context.BuildItems, cancellationToken);
        if (geometry.Vertices.Count == 0)
            return geometry;

        // Take(2) is enough to tell whether the items agree on exactly one colour: red, red, blue
        // gives two distinct colours and stops early, while red, red gives one.
        var itemColors = context.BuildItems
            .Select(item => ResolveItemColor(context, item, cancellationToken))
            .OfType<ModelColor>()
            .Distinct()
            .Take(2)
            .ToArray();
        if (cancellationToken.IsCancellationRequested)
            return EmptyGeometry();

        // The whole mesh takes a colour only when every item that resolves a colour resolves the
        // same one; otherwise the geometry's own colour is kept.
        return itemColors.Length == 1 ? geometry with { Color = itemColors[0] } : geometry;
    }

    private static IReadOnlyList<ThreeMfPart> LoadParts(string path, CancellationToken cancellationToken)
    {
        using var context = OpenPackage(path, cancellationToken);
        if (context is null)
            return Array.Empty<ThreeMfPart>();

        var parts = new List<ThreeMfPart>();
        for (var itemIndex = 0; itemIndex < context.BuildItems.Count; itemIndex++)
        {
            if (cancellationToken.IsCancellationRequested)
                return Array.Empty<ThreeMfPart>();

            var item = context.BuildItems[itemIndex];
            // Each item is built on its own, so the segment item indexes inside this geometry are
            // all zero while itemIndex records the position in the package's build list.
            var geometry = BuildGeometry(context, new[] { item }, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
                return Array.Empty<ThreeMfPart>();
            if (geometry.Vertices.Count == 0)
                continue;

            var itemPart = context.LoadPart(ItemPartName(context, item), cancellationToken);
            // Exposes the object's pindex only when it is set (zero or more); a pindex of -1
            // becomes null.
            int? propertyIndex = itemPart is not null && itemPart.Objects.TryGetValue(item.ObjectId, out var itemObject) && itemObject.PropertyIndex >= 0
                ? itemObject.PropertyIndex
                : null;
            // Unlike Load, every part gets its own resolved item colour, which may be null.
            parts.Add(new ThreeMfPart(geometry with { Color = ResolveItemColor(context, item, cancellationToken) }, propertyIndex, itemIndex));
        }
        return cancellationToken.IsCancellationRequested ? Array.Empty<ThreeMfPart>() : parts;
    }

    private static string ItemPartName(PackageContext context, ObjectReference item)
        => string.IsNullOrWhiteSpace(item.Path) ? context.RootName : ResolvePartPath(context.RootName, item.Path);

    /// <summary>
    /// Tries material colours first, then slicer project colours; the slicer lookup by object id is
    /// used only for objects defined in the root part.
    /// </summary>
    private static ModelColor? ResolveItemColor(PackageContext context, ObjectReference item, CancellationToken cancellationToken)
    {
        var partName = ItemPartName(context, item);
        var part = context.LoadPart(partName, cancellationToken);
        if (part is null || !part.Objects.ContainsKey(item.ObjectId))
            return null;

        // A fresh visited set per item lets the same object be checked again for another item
        // while still stopping cycles within one item.
        var materialColor = ResolveMaterialColor(context, partName, item.ObjectId, new HashSet<ObjectKey>(), cancellationToken);
        if (materialColor.HasValue)
            return materialColor;

        if (!Normalize(partName).Equals(context.RootName, StringComparison.OrdinalIgnoreCase))
            return null;

        return context.SlicerProjectColors.ColorFor(item.ObjectId);
    }

    /// <summary>
    /// Depth-first search for a colour: the most common triangle colour wins, then the object's own
    /// pid/pindex, then the first component that resolves a colour.
    /// </summary>
    private static ModelColor? ResolveMaterialColor(PackageContext context, string partName, int objectId, HashSet<ObjectKey> visited, CancellationToken cancellationToken)
    {
        var part = context.LoadPart(partName, cancellationToken);
        // Returns null for a missing part, an unknown object or an object already visited, which
        // ends recursion through circular components.
        if (part is null || !part.Objects.TryGetValue(objectId, out var objectDefinition) || !visited.Add(new ObjectKey(Normalize(partName), objectId)))
            return null;

        var triangleColors = new Dictionary<ModelColor, int>();
        foreach (var property in objectDefinition.Mesh.Properties)
        {
            // Triangles without their own pid or p1 inherit the object's pid and pindex, matching
            // how AppendMesh picks texture properties.
            var propertyId = property.PropertyId >= 0 ? property.PropertyId : objectDefinition.PropertyId;
            var index = property.P1 >= 0 ? property.P1 : objectDefinition.PropertyIndex;
            var color = LookupColor(part, propertyId, index);
            if (!color.HasValue)
                continue;

            // Counts triangles per colour; for example 10 red and 4 blue triangles make red the
            // object colour.
            triangleColors[color.Value] = triangleColors.GetValueOrDefault(color.Value) + 1;
        }
        if (triangleColors.Count > 0)
            return triangleColors.MaxBy(pair => pair.Value).Key;

        var objectColor = LookupColor(part, objectDefinition.PropertyId, objectDefinition.PropertyIndex);
        if (objectColor.HasValue)
            return objectColor;

        foreach (var component in objectDefinition.Components)
        {
            var childPartName = string.IsNullOrWhiteSpace(component.Path) ? Normalize(partName) : ResolvePartPath(partName, component.Path);
            var color = ResolveMaterialColor(context, childPartName, component.ObjectId, visited, cancellationToken);
            if (color.HasValue)
                return color;
        }

        return null;
    }

    /// <summary>
    /// Maps a property id and index to an entry of a base-materials or colour-group resource; a
    /// missing resource, an out-of-range index or an unparsed colour gives null.
    /// </summary>
    private static ModelColor? LookupColor(ModelPart part, int propertyId, int index)
    {
        if (propertyId < 0 || !part.ColorResources.TryGetValue(propertyId, out var colors))
            return null;

        // A missing index (-1) is treated as the first entry, so an object with a pid but no
        // pindex uses entry 0.
        index = Math.Max(index, 0);
        return index >= colors.Count ? null : colors[index];
    }

    private static PackageContext? OpenPackage(string path, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return null;

        // The archive is opened before the try block, and the finally block disposes it on every
        // path except a successful return.
        var archive = ZipFile.OpenRead(path);
        var ownershipTransferred = false;
        try
        {
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                if (cancellationToken.IsCancellationRequested)
                    return null;

                // Keys are normalized (forward slashes, no leading slash) and case-insensitive;
                // with duplicate names the first entry wins.
                entries.TryAdd(Normalize(entry.FullName), entry);
            }

            // The fallback search uses raw entry names, so the first .model entry in archive order
            // is taken.
            var root = entries.GetValueOrDefault(RootEntryName)
                       ?? archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase));
            if (root is null)
                return null;

            var context = new PackageContext(archive, entries, Normalize(root.FullName));
            var rootPart = context.LoadPart(context.RootName, cancellationToken);
            if (rootPart is null || cancellationToken.IsCancellationRequested)
                return null;

            // A part with no build element renders every object it defines once, untransformed, in
            // dictionary order.
            context.BuildItems = rootPart.BuildItems.Count > 0
                ? rootPart.BuildItems
                : rootPart.Objects.Keys.Select(id => new ObjectReference(id, null, Matrix4x4.Identity)).ToArray();
            // From here the returned context owns the archive and disposes it.
            ownershipTransferred = true;
            return context;
        }
        finally
        {
            if (!ownershipTransferred)
                archive.Dispose();
        }
    }

    /// <summary>
    /// Accumulates all triangles into shared lists: vertices as flat x, y, z floats, indices as
    /// triples, one paint state per output triangle, and segments that record which triangle range
    /// came from which item and object.
    /// </summary>
    private static ModelGeometry BuildGeometry(PackageContext context, IReadOnlyList<ObjectReference> items, CancellationToken cancellationToken)
    {
        var vertices = new List<float>();
        var indices = new List<int>();
        var textures = new List<MutableTexture>();
        var textureIndexes = new Dictionary<(string PartName, int PropertyId), int>();
        var resolving = new HashSet<ObjectKey>();
        var paintStates = new List<byte>();
        var segments = new List<(int Start, int Count, int ItemIndex, int PartId)>();
        // Declared outside the loop because the Resolve local function reads it to tag each
        // segment with the item being resolved.
        var currentItemIndex = 0;

        for (currentItemIndex = 0; currentItemIndex < items.Count; currentItemIndex++)
        {
            var item = items[currentItemIndex];
            // A false result means cancellation or a failed append, and the whole build is
            // discarded; unknown objects return true and are skipped.
            if (!Resolve(ItemPartName(context, item), item.ObjectId, item.Transform))
                return EmptyGeometry();
        }

        var resolvedTextures = textures.Select(texture => new ModelTexture(
            texture.ContentType,
            texture.Data,
            texture.Coordinates,
            texture.TriangleCoordinateIndices,
            texture.TileStyleU,
            texture.TileStyleV,
            texture.Filter)).ToArray();

        // Fewer than 9 floats or 3 indices means there is not even one triangle.
        if (cancellationToken.IsCancellationRequested || vertices.Count < 9 || indices.Count < 3)
            return EmptyGeometry();

        // Paint only counts when triangles actually DISAGREE on their colour. Otherwise this is a
        // fully-coloured-but-undecodable model (single object): report no paint so the caller
        // falls back to the project filament.
        TriangleColorMap? triangleColors = (paintStates.Exists(state => state != 0)
             || (items.Count > 1 && items.Select(item => ResolveItemColor(context, item, cancellationToken)).Distinct().Skip(1).Any()))
             ? BuildPaintedColors(context, items, segments, paintStates, cancellationToken)
             : null;
        return new ModelGeometry(
            vertices,
            indices,
            null,
            resolvedTextures,
            null,
            triangleColors);

        // Adds an object's own mesh and then recurses into its components, composing transforms so
        // the component transform is applied before the parent's under System.Numerics row-vector
        // order.
        bool Resolve(string partName, int objectId, Matrix4x4 transform)
        {
            if (cancellationToken.IsCancellationRequested)
                return false;

            var part = context.LoadPart(partName, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
                return false;
            if (part is null || !part.Objects.TryGetValue(objectId, out var objectDefinition))
                return true;

            var key = new ObjectKey(Normalize(partName), objectId);
            // The resolving set holds only the objects on the current recursion path, so the same
            // object reached twice through separate branches is allowed, but one that reaches
            // itself throws.
            if (!resolving.Add(key))
                throw new InvalidDataException($"The 3MF contains a circular component reference to object {objectId} in {partName}.");
            try
            {
                // Recording the triangle count before and after the append gives the segment for
                // this object alone, excluding triangles that its components add afterwards.
                var firstTriangle = indices.Count / 3;
                if (!AppendMesh(partName, part, objectDefinition, transform, context.Entries, vertices, indices, textures, textureIndexes, paintStates, cancellationToken))
                    return false;

                var triangleCount = indices.Count / 3 - firstTriangle;
                if (triangleCount > 0)
                    segments.Add((firstTriangle, triangleCount, currentItemIndex, objectId));

                foreach (var component in objectDefinition.Components)
                {
                    var childPartName = string.IsNullOrWhiteSpace(component.Path) ? Normalize(partName) : ResolvePartPath(partName, component.Path);
                    if (!Resolve(childPartName, component.ObjectId, component.Transform * transform))
                        return false;
                }
                return true;
            }
            finally
            {
                // Removed in finally so the path set stays correct after early returns or
                // exceptions.
                resolving.Remove(key);
            }
        }
    }

    /// <summary>
    /// Builds a palette of at most 255 colours and one palette index per triangle, walking the
    /// segments in the order they were recorded.
    /// </summary>
    private static TriangleColorMap? BuildPaintedColors(
        PackageContext context,
        IReadOnlyList<ObjectReference> items,
        IReadOnlyList<(int Start, int Count, int ItemIndex, int PartId)> segments,
        IReadOnlyList<byte> paintStates,
        CancellationToken cancellationToken)
    {
        var palette = new List<ModelColor>();
        var lookup = new Dictionary<ModelColor, byte>();
        byte Intern(ModelColor color)
        {
            if (lookup.TryGetValue(color, out var id)) return id;
            if (palette.Count >= 255) return 0; // pathological: too many distinct paints
            var newId = (byte)palette.Count;
            palette.Add(color);
            lookup[color] = newId;
            return newId;
        }
        ModelColor FilamentOrFallback(int filament)
            => context.SlicerProjectColors.FilamentColor(filament) ?? PaintFallbackColors[(filament - 1) % PaintFallbackColors.Length];

        // Item colours are resolved lazily and cached, so each item is looked up once however many
        // segments it has.
        var itemColors = new ModelColor?[items.Count];
        var triangleStates = new byte[paintStates.Count];
        foreach (var segment in segments)
        {
            if (cancellationToken.IsCancellationRequested)
                return null;

            var partSlot = context.SlicerProjectColors.ColorForPart(segment.PartId);
            // Unpainted triangles take the slicer colour for this object id first, then the item
            // colour, then the colour of filament 1.
            var defaultColor = partSlot
                ?? itemColors[segment.ItemIndex] ?? (itemColors[segment.ItemIndex] = ResolveItemColor(context, items[segment.ItemIndex], cancellationToken) ?? FilamentOrFallback(1));
            var defaultState = Intern(defaultColor.Value);
            for (var i = segment.Start; i < segment.Start + segment.Count; i++)
            {
                var enforcer = paintStates[i];
                // A non-zero paint state is read as a filament number and overrides the default
                // colour for that triangle.
                triangleStates[i] = enforcer == 0 ? defaultState : Intern(FilamentOrFallback(enforcer));
            }
        }

        return palette.Count == 0 ? null : new TriangleColorMap(palette, triangleStates);
    }

    /// <summary>
    /// Streams one model part with a forward-only reader, keeping the current object, texture group
    /// and colour resource as state; closing tags reset that state so child elements attach only to
    /// their open parent.
    /// </summary>
    private static ModelPart ParseEntry(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return null!;

        using var stream = entry.Open();
        // DTDs are prohibited and the reader does not close the entry stream, which the outer
        // using disposes.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            CloseInput = false
        });
        var part = new ModelPart();
        ObjectDefinition? currentObject = null;
        TextureGroupDefinition? currentTextureGroup = null;
        List<ModelColor?>? currentColorResource = null;
        var xmlNodes = 0;

        while (reader.Read())
        {
            // Checks for cancellation once every 4096 nodes rather than on each node.
            if (((++xmlNodes) & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
                return null!;

            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "object")
            {
                currentObject = null;
                continue;
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "texture2dgroup")
            {
                currentTextureGroup = null;
                continue;
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName is "basematerials" or "colorgroup")
            {
                currentColorResource = null;
                continue;
            }
            if (reader.NodeType != XmlNodeType.Element)
                continue;

            switch (reader.LocalName)
            {
                case "model":
                    // Factors convert to millimetres (an inch is 25.4); a missing or unknown unit
                    // is treated as millimetres. Only vertices and transforms read after this
                    // element are scaled.
                    part.UnitScale = reader.GetAttribute("unit")?.ToLowerInvariant() switch
                    {
                        "inch" => 25.4f,
                        "foot" => 304.8f,
                        "meter" => 1000f,
                        "centimeter" => 10f,
                        "micron" => 0.001f,
                        _ => 1f
                    };
                    break;
                case "object":
                    // ReadInt turns negative or unparsable ids into -1, so such objects are
                    // dropped and their vertices and triangles ignored.
                    var id = ReadInt(reader, "id", -1);
                    if (id >= 0)
                    {
                        currentObject = new ObjectDefinition
                        {
                            PropertyId = ReadInt(reader, "pid", -1),
                            PropertyIndex = ReadInt(reader, "pindex", -1)
                        };
                        part.Objects[id] = currentObject;
                    }
                    else
                    {
                        currentObject = null;
                    }
                    break;
                case "texture2d":
                    if (reader.NamespaceURI != MaterialsNamespace)
                        break;
                    var textureId = ReadInt(reader, "id", -1);
                    var texturePath = reader.GetAttribute("path");
                    var contentType = reader.GetAttribute("contenttype");
                    // Only PNG and JPEG textures with an id and path are recorded; others leave
                    // triangles that reference them untextured.
                    if (textureId >= 0 && !string.IsNullOrWhiteSpace(texturePath)
                        && (contentType is "image/png" or "image/jpeg"))
                        part.TextureResources[textureId] = new TextureResource(
                            texturePath,
                            contentType,
                            NormalizeTileStyle(reader.GetAttribute("tilestyleu")),
                            NormalizeTileStyle(reader.GetAttribute("tilestylev")),
                            NormalizeFilter(reader.GetAttribute("filter")));
                    break;
                case "texture2dgroup":
                    if (reader.NamespaceURI != MaterialsNamespace)
                        break;
                    var groupId = ReadInt(reader, "id", -1);
                    var imageTextureId = ReadInt(reader, "texid", -1);
                    currentTextureGroup = groupId >= 0 && imageTextureId >= 0
                        ? new TextureGroupDefinition(imageTextureId)
                        : null;
                    if (currentTextureGroup is not null)
                        part.TextureGroups[groupId] = currentTextureGroup;
                    break;
                case "basematerials":
                case "colorgroup":
                    // Base materials are core-namespace elements; colour groups belong to the
                    // materials extension.
                    if (reader.NamespaceURI != MaterialsNamespace && !(reader.LocalName == "basematerials" && reader.NamespaceURI == CoreNamespace))
                        break;
                    var resourceId = ReadInt(reader, "id", -1);
                    // A self-closing resource never receives a closing tag, so no list is opened
                    // for it and later base or color elements cannot attach to it.
                    currentColorResource = resourceId >= 0 && !reader.IsEmptyElement
                        ? new List<ModelColor?>()
                        : null;
                    if (currentColorResource is not null)
                        part.ColorResources[resourceId] = currentColorResource;
                    break;
                case "base":
                    if (currentColorResource is null)
                        break;
                    // Unparsed colours are stored as null so later entries keep their positions in
                    // the resource.
                    currentColorResource.Add(ModelColor.TryParse(reader.GetAttribute("displaycolor"), out var materialColor)
                        ? materialColor
                        : null);
                    break;
                case "color":
                    if (currentColorResource is null || reader.NamespaceURI != MaterialsNamespace)
                        break;
                    currentColorResource.Add(ModelColor.TryParse(reader.GetAttribute("color"), out var filamentColor) ? filamentColor : null);
                    break;
                case "tex2coord":
                    if (currentTextureGroup is null || reader.NamespaceURI != MaterialsNamespace)
                        break;
                    // Stored as consecutive u, v pairs; a triangle's p1..p3 index these pairs.
                    currentTextureGroup.Coordinates.Add((float)ReadDouble(reader, "u"));
                    currentTextureGroup.Coordinates.Add((float)ReadDouble(reader, "v"));
                    break;
                case "vertex":
                    if (currentObject is null)
                        break;
                    // Coordinates are scaled to millimetres here, so transforms are applied later
                    // to scaled values.
                    currentObject.Mesh.Vertices.Add((float)ReadDouble(reader, "x") * part.UnitScale);
                    currentObject.Mesh.Vertices.Add((float)ReadDouble(reader, "y") * part.UnitScale);
                    currentObject.Mesh.Vertices.Add((float)ReadDouble(reader, "z") * part.UnitScale);
                    break;
                case "triangle":
                    if (currentObject is null)
                        break;
                    // Missing or negative corner indices become 0 through ReadInt's default.
                    currentObject.Mesh.Indices.Add(ReadInt(reader, "v1"));
                    currentObject.Mesh.Indices.Add(ReadInt(reader, "v2"));
                    currentObject.Mesh.Indices.Add(ReadInt(reader, "v3"));
                    var p1 = ReadInt(reader, "p1", -1);
                    // Missing p2 and p3 default to p1, so a triangle with only p1 uses one
                    // property for all three corners.
                    currentObject.Mesh.Properties.Add(new TriangleProperty(
                        ReadInt(reader, "pid", -1),
                        p1,
                        ReadInt(reader, "p2", p1),
                        ReadInt(reader, "p3", p1)));
                    // Multicolour painting lives in the triangle element's paint_color
                    // or mmu_segmentation attribute.
                    string? paint = reader.GetAttribute("paint_color")
                        ?? reader.GetAttribute("mmu_segmentation", SlicerNamespace)
                        ?? reader.GetAttribute("slic3rpe:mmu_segmentation");
                    // Paint states stay parallel to Properties, one entry per triangle.
                    currentObject.Mesh.PaintStates.Add((byte)PaintColorDecoder.Decode(paint));
                    break;
                case "component":
                    if (currentObject is null)
                        break;
                    currentObject.Components.Add(new ObjectReference(ReadInt(reader, "objectid", -1), ReadPath(reader), ReadTransform(reader.GetAttribute("transform"), part.UnitScale)));
                    break;
                case "item":
                    // Items are collected from any part, though OpenPackage uses only the root
                    // part's list.
                    part.BuildItems.Add(new ObjectReference(ReadInt(reader, "objectid", -1), ReadPath(reader), ReadTransform(reader.GetAttribute("transform"), part.UnitScale)));
                    break;
            }
        }

        return cancellationToken.IsCancellationRequested ? null! : part;
    }

    /// <summary>
    /// Appends one object's mesh to the shared output lists, keeping every texture's per-corner
    /// coordinate list as long as three times the output triangle count.
    /// </summary>
    private static bool AppendMesh(
        string partName, ModelPart part, ObjectDefinition objectDefinition, Matrix4x4 transform,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        List<float> vertices, List<int> indices, List<MutableTexture> textures,
        Dictionary<(string PartName, int PropertyId), int> textureIndexes, List<byte> paintStates,
        CancellationToken cancellationToken)
    {
        var mesh = objectDefinition.Mesh;
        // Meshes without a whole vertex or triangle are skipped with success so the walk
        // continues.
        if (mesh.Vertices.Count < 3 || mesh.Indices.Count < 3)
            return true;
        // Source indices are local to this mesh, so they are shifted by the vertices already
        // output; with 100 vertices present, local index 2 becomes 102.
        var vertexOffset = vertices.Count / 3;

        for (var index = 0; index + 2 < mesh.Vertices.Count; index += 3)
        {
            // Index grows by 3, so this checks cancellation at vertex 0 and every 4096 vertices
            // after that.
            if ((index & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
                return false;

            var transformed = Vector3.Transform(
                new Vector3(mesh.Vertices[index], mesh.Vertices[index + 1], mesh.Vertices[index + 2]),
                transform);
            vertices.Add(transformed.X);
            vertices.Add(transformed.Y);
            vertices.Add(transformed.Z);
        }

        var triangleCount = mesh.Indices.Count / 3;
        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            if ((triangle & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
                return false;

            var outputTriangle = indices.Count / 3;
            for (var vertex = 0; vertex < 3; vertex++)
                indices.Add(vertexOffset + mesh.Indices[triangle * 3 + vertex]);
            // Triangles beyond the parsed paint list are treated as unpainted.
            paintStates.Add(triangle < mesh.PaintStates.Count ? mesh.PaintStates[triangle] : (byte)0);

            // Every existing texture gets three -1 entries (no coordinate) for this triangle; a
            // matching texture overwrites them below.
            foreach (var texture in textures)
            {
                texture.TriangleCoordinateIndices.Add(-1);
                texture.TriangleCoordinateIndices.Add(-1);
                texture.TriangleCoordinateIndices.Add(-1);
            }

            var property = triangle < mesh.Properties.Count
                ? mesh.Properties[triangle]
                : new TriangleProperty(-1, -1, -1, -1);
            // A triangle without its own pid uses the object's pid, with its own corner indices
            // when it has them and the object's pindex otherwise.
            if (property.PropertyId < 0 && objectDefinition.PropertyId >= 0)
                property = property.P1 >= 0 ? property with { PropertyId = objectDefinition.PropertyId } : new TriangleProperty(objectDefinition.PropertyId, objectDefinition.PropertyIndex, objectDefinition.PropertyIndex, objectDefinition.PropertyIndex);
            // Only texture groups whose image resource exists produce coordinates; colour
            // resources are ignored here.
            if (!part.TextureGroups.TryGetValue(property.PropertyId, out var textureGroup)
                || !part.TextureResources.TryGetValue(textureGroup.TextureId, out var textureResource))
                continue;

            // Each texture is keyed by part and texture-group id, so one group shared by many
            // triangles or objects is read from the zip once.
            var textureKey = (Normalize(partName), property.PropertyId);
            if (!textureIndexes.TryGetValue(textureKey, out var textureIndex))
            {
                var payloadPath = textureResource.Path.StartsWith('/') || textureResource.Path.StartsWith('\\')
                    ? Normalize(textureResource.Path)
                    : ResolvePartPath(partName, textureResource.Path);
                // A missing image is not cached, so later triangles retry the lookup and stay
                // untextured.
                if (!entries.TryGetValue(payloadPath, out var payloadEntry))
                    continue;

                using var source = payloadEntry.Open();
                using var destination = new MemoryStream();
                source.CopyTo(destination);
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // The new texture was not in the list when this triangle's -1 entries were added,
                // so it starts with entries for triangles 0 through outputTriangle; at output
                // triangle 5 that is 18 entries.
                var coordinateIndices = Enumerable.Repeat(-1, (outputTriangle + 1) * 3).ToList();
                textures.Add(new MutableTexture(
                    textureResource.ContentType,
                    destination.ToArray(),
                    textureGroup.Coordinates.ToArray(),
                    coordinateIndices,
                    textureResource.TileStyleU,
                    textureResource.TileStyleV,
                    textureResource.Filter));
                textureIndex = textures.Count - 1;
                textureIndexes[textureKey] = textureIndex;
            }

            var mutableTexture = textures[textureIndex];
            var coordinateStart = outputTriangle * 3;
            mutableTexture.TriangleCoordinateIndices[coordinateStart] = property.P1;
            mutableTexture.TriangleCoordinateIndices[coordinateStart + 1] = property.P2;
            mutableTexture.TriangleCoordinateIndices[coordinateStart + 2] = property.P3;
        }
        return !cancellationToken.IsCancellationRequested;
    }

    /// <summary>
    /// Reads the 3MF 3x4 row-major matrix into a 4x4 with a fourth column of 0, 0, 0, 1; anything
    /// but 12 parsable numbers yields the identity.
    /// </summary>
    private static Matrix4x4 ReadTransform(string? text, float unitScale)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Matrix4x4.Identity;
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 12)
            return Matrix4x4.Identity;
        var values = new float[12];
        for (var index = 0; index < values.Length; index++)
            if (!float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
                return Matrix4x4.Identity;
        return new Matrix4x4(
            values[0], values[1], values[2], 0,
            values[3], values[4], values[5], 0,
            values[6], values[7], values[8], 0,
            values[9] * unitScale, values[10] * unitScale, values[11] * unitScale, 1);
    }

    /// <summary>
    /// Accepts the path from the production namespace, or from a literal p:path attribute when the
    /// prefix is not bound to that namespace.
    /// </summary>
    private static string? ReadPath(XmlReader reader)
        => reader.GetAttribute("path", ProductionNamespace) ?? reader.GetAttribute("p:path");

    /// <summary>
    /// Resolves a reference the way a relative URL would: an absolute path stands alone, otherwise
    /// it is relative to the folder of the containing part, with "." and ".." handled.
    /// </summary>
    private static string ResolvePartPath(string containingPart, string referencedPath)
    {
        if (referencedPath.StartsWith('/') || referencedPath.StartsWith('\\'))
            return Normalize(referencedPath);

        // For "3D/3dmodel.model" and "../Objects/a.model", the folder is [3D], ".." empties it and
        // the result is "Objects/a.model"; ".." above the top is ignored.
        var segments = Normalize(containingPart).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (segments.Count > 0)
            segments.RemoveAt(segments.Count - 1);
        foreach (var segment in Normalize(referencedPath).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                if (segments.Count > 0)
                    segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(segment);
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// Matches the form used as keys in the entry dictionary, so "/3D\\a.model" becomes
    /// "3D/a.model".
    /// </summary>
    private static string Normalize(string name) => name.Replace('\\', '/').TrimStart('/');

    private static double ReadDouble(XmlReader reader, string name)
        => double.TryParse(reader.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Negative values count as missing and return the fallback, so -1 sentinels and invalid
    /// indices look the same to callers.
    /// </summary>
    private static int ReadInt(XmlReader reader, string name, int fallback = 0)
        => int.TryParse(reader.GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;

    private static ModelGeometry EmptyGeometry()
        => new([], [], [], null, null, null);

    /// <summary>
    /// Unknown or missing tile styles default to wrap.
    /// </summary>
    private static string NormalizeTileStyle(string? value)
        => value?.ToLowerInvariant() switch
        {
            "mirror" => "mirror",
            "clamp" => "clamp",
            "none" => "none",
            _ => "wrap"
        };

    /// <summary>
    /// Unknown or missing filters default to auto.
    /// </summary>
    private static string NormalizeFilter(string? value)
        => value?.ToLowerInvariant() switch
        {
            "linear" => "linear",
            "nearest" => "nearest",
            _ => "auto"
        };

    /// <summary>
    /// Owns the open archive and caches each parsed part by normalized, case-insensitive name; the
    /// entries it hands out can be read only until Dispose.
    /// </summary>
    private sealed class PackageContext : IDisposable
    {
        private readonly ZipArchive _archive;
        private readonly Dictionary<string, ModelPart> _models;
        private ThreeMfSlicerProjectColors? _slicerProjectColors;
        public PackageContext(ZipArchive archive, IReadOnlyDictionary<string, ZipArchiveEntry> entries, string rootName)
        {
            _archive = archive;
            _models = new Dictionary<string, ModelPart>(StringComparer.OrdinalIgnoreCase);
            Entries = entries;
            RootName = rootName;
            BuildItems = Array.Empty<ObjectReference>();
        }
        public IReadOnlyDictionary<string, ZipArchiveEntry> Entries { get; }
        public string RootName { get; }
        public IReadOnlyList<ObjectReference> BuildItems { get; set; }
        /// <summary>
        /// Slicer project colours are read from the package on first use and then reused.
        /// </summary>
        public ThreeMfSlicerProjectColors SlicerProjectColors => _slicerProjectColors ??= ThreeMfSlicerProjectColors.Read(Entries);
        /// <summary>
        /// Returns null when cancelled or when the entry does not exist; only completed parses are
        /// cached, so a cancelled parse is not stored.
        /// </summary>
        public ModelPart LoadPart(string entryName, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return null!;

            var normalized = Normalize(entryName);
            if (_models.TryGetValue(normalized, out var cached))
                return cached;
            if (!Entries.TryGetValue(normalized, out var entry))
                return null!;
            var parsed = ParseEntry(entry, cancellationToken);
            if (parsed is not null)
                _models.Add(normalized, parsed);
            return parsed!;
        }
        public void Dispose() => _archive.Dispose();
    }

    /// <summary>
    /// Parsed contents of one model part; the resource dictionaries are keyed by the resource id
    /// attribute.
    /// </summary>
    private sealed class ModelPart
    {
        public float UnitScale { get; set; } = 1f;
        public Dictionary<int, ObjectDefinition> Objects { get; } = new();
        public List<ObjectReference> BuildItems { get; } = new();
        public Dictionary<int, TextureResource> TextureResources { get; } = new();
        public Dictionary<int, TextureGroupDefinition> TextureGroups { get; } = new();
        public Dictionary<int, List<ModelColor?>> ColorResources { get; } = new();
    }

    /// <summary>
    /// PropertyId and PropertyIndex are -1 when the object has no pid or pindex.
    /// </summary>
    private sealed class ObjectDefinition
    {
        public MeshDefinition Mesh { get; } = new();
        public List<ObjectReference> Components { get; } = new();
        public int PropertyId { get; init; } = -1;
        public int PropertyIndex { get; init; } = -1;
    }

    /// <summary>
    /// Vertices are flat x, y, z floats and Indices are flat triples; Properties and PaintStates
    /// each hold one entry per triangle.
    /// </summary>
    private sealed class MeshDefinition
    {
        public List<float> Vertices { get; } = new();
        public List<int> Indices { get; } = new();
        public List<TriangleProperty> Properties { get; } = new();
        public List<byte> PaintStates { get; } = new();
    }

    private sealed record TextureResource(string Path, string ContentType, string TileStyleU, string TileStyleV, string Filter);

    private sealed class TextureGroupDefinition(int textureId)
    {
        public int TextureId { get; } = textureId;
        public List<float> Coordinates { get; } = new();
    }

    private sealed record TriangleProperty(int PropertyId, int P1, int P2, int P3);
    /// <summary>
    /// TriangleCoordinateIndices holds three entries per output triangle, -1 where the triangle has
    /// no coordinate in this texture.
    /// </summary>
    private sealed record MutableTexture(string ContentType, byte[] Data, IReadOnlyList<float> Coordinates, List<int> TriangleCoordinateIndices, string TileStyleU, string TileStyleV, string Filter);
    private sealed record ObjectReference(int ObjectId, string? Path, Matrix4x4 Transform);
    /// <summary>
    /// The normalized part name plus object id identifies an object across parts, for cycle
    /// detection.
    /// </summary>
    private readonly record struct ObjectKey(string PartName, int ObjectId);
}
