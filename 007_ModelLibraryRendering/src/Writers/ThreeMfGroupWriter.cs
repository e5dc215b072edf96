/*
 * Writes a set of model geometries into a 3MF zip package and reports whether the layout fit the
 * bed. Geometries without a triangle are dropped first, and every optional per-input list is
 * re-indexed by source index onto the survivors. The placement offsets then come from a
 * side-by-side or clustered layout, plus optional nudges, plus optional last-shown positions, and
 * are lifted onto the bed when a size is given. Filament and texture plans are built next. The zip
 * gets content types, relationships and the model XML, followed by the raw texture bytes. Inside
 * the model XML, objects take ids 1..N, base materials N+1, texture pairs from N+2, and the
 * palette comes after the textures.
 */
namespace ModelLibrary.Rendering.Writers;

using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Rendering.Scene;

/// <summary>Writes a plate of loaded models as a Bambu/3MF project.</summary>
public static class ThreeMfGroupWriter
{
    /// <summary>
    /// Fixed namespace and relationship-type identifiers that package readers compare as exact
    /// text. Changing a single character makes readers reject the part or ignore it.
    /// </summary>
    private const string CoreNamespace = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ModelRelationshipType = "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel";
    private const string TextureRelationshipType = "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dtexture";
    private const string MaterialsNamespace = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";

    /// <param name="arrangementGroups">When present, models sharing an id are laid out together as one printable cluster.</param>
    /// <param name="fileColors">
    /// Each object's existing uniform colour as hex, or null where it has none; it takes precedence over the
    /// object's painted palette when choosing the object's filament.
    /// </param>
    /// <param name="shownMins">
    /// Each object's lower bound on the plate where it was last shown; objects that were never shown are left
    /// against that plate's visible objects rather than at the origin.
    /// </param>
    public static bool Write(
        string destinationPath,
        IReadOnlyList<ModelGeometry> geometries,
        IReadOnlyList<string>? displayColors = null,
        IReadOnlyList<Vector3>? placementDeltas = null,
        IReadOnlyList<int>? arrangementGroups = null,
        IReadOnlyList<string?>? fileColors = null,
        Vector2? bedSize = null,
        IReadOnlyList<Vector3?>? shownMins = null)
    {
        // Vertices is a flat x,y,z float list, so 9 floats are one triangle's worth, and 3 indices
        // are one triangle. The source index is kept so the parallel input lists can be looked up
        // by it. For example, inputs [empty, B, C] give entries (B,1) and (C,2).
        var geometryEntries = geometries
            .Select((geometry, sourceIndex) => (geometry, sourceIndex))
            .Where(entry => entry.geometry.Vertices.Count >= 9 && entry.geometry.Indices.Count >= 3)
            .ToArray();
        // From here on, position k in every per-object array refers to valid[k], not to the
        // caller's k-th geometry.
        var valid = geometryEntries.Select(entry => entry.geometry).ToArray();
        if (valid.Length == 0)
        {
            throw new InvalidOperationException("The selected models contain no triangles to group.");
        }

        // Colours wrap with modulo, so a shorter list repeats. With two colours, source index 2
        // reads colour 0.
        var validColors = displayColors is { Count: > 0 }
            ? geometryEntries.Select(entry => displayColors[entry.sourceIndex % displayColors.Count]).ToArray()
            : null;
        // The nudges line up with the rendered order, so they claim the slot they were computed for.
        var validDeltas = placementDeltas is { Count: > 0 }
            ? geometryEntries.Select(entry => placementDeltas[entry.sourceIndex % placementDeltas.Count]).ToArray()
            : null;
        // Group ids wrap by modulo like colours and deltas. Any equal ids end up clustered
        // together, even when they come from different wraps.
        var validGroups = arrangementGroups is { Count: > 0 }
            ? geometryEntries.Select(entry => arrangementGroups[entry.sourceIndex % arrangementGroups.Count]).ToArray()
            : null;
        // Bounds are taken in each model's own coordinates. Offsets are added to them later, never
        // baked into the vertices.
        var bounds = valid.Select(g => ModelBounds.FromVertices(g.Vertices)).ToArray();
        // Both branches return one offset per valid geometry, which the delta loop below relies
        // on.
        var offsets = validGroups is null
            ? PlateArranger.ArrangeSideBySide(bounds).ToArray()
            : ArrangeClusters(bounds, validGroups);
        if (validDeltas is not null)
        {
            for (var index = 0; index < offsets.Length; index++)
            {
                offsets[index] += validDeltas[index];
            }
        }

        // Each shown object keeps its spot on the plate it was last seen on. Objects that were never shown are
        // moved beside the plate's visible ones rather than left at the origin.
        var validShownMins = shownMins is { Count: > 0 }
            ? geometryEntries.Select(entry => entry.sourceIndex < shownMins.Count ? shownMins[entry.sourceIndex] : null).ToArray()
            : null;
        // Unlike colours, deltas and groups, shownMins does not wrap: a source index past its end
        // counts as never shown. Shown objects have their offsets overwritten, so arrangement and
        // deltas no longer affect them.
        if (validShownMins is not null)
        {
            PlaceAsShown(offsets, bounds, validShownMins);
        }

        // Must run on the filtered list, because its resource ids start after the valid object
        // count.
        var textures = BuildTextureOutputs(valid);
        // fileColors is mapped by source index with a bounds check, the same way as shownMins, so
        // missing entries mean no file colour.
        var filaments = PlanFilaments(valid, fileColors is { Count: > 0 } ? geometryEntries.Select(entry => entry.sourceIndex < fileColors.Count ? fileColors[entry.sourceIndex] : null).ToArray() : null);

        // Stays true when no bed size is given, so only a real fit check can report failure.
        var fitted = true;
        if (bedSize is { } bed)
        {
            // The arranger lays objects out around the origin, so lift the whole layout onto the bed's centre
            // before checking it against the printable area.
            var lift = new Vector3(bed.X / 2, bed.Y / 2, 0);
            // The lift applies to every offset, the shown ones included. For a 256 by 256 bed,
            // each offset gains (128, 128, 0).
            for (var index = 0; index < offsets.Length; index++)
            {
                offsets[index] += lift;
            }

            // The arrangement groups are passed so a re-pack keeps each group together; without
            // groups every object packs on its own.
            fitted = PlateArranger.FitOnBed(offsets, bounds, validGroups ?? Enumerable.Range(0, offsets.Length).ToArray(), bed.X, bed.Y);
        }

        // Creates the destination folder when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        // ZipArchiveMode.Create opens the file as a new file and fails if it already exists, so an
        // older package is removed first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        // In Create mode only one entry stream may be open at a time. Each entry is therefore
        // fully written and disposed before the next one is created. Disposing the archive at the
        // end of the method writes the zip's central directory.
        using var archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
        WriteEntry(archive, "[Content_Types].xml", writer => WriteContentTypes(writer, textures));
        WriteEntry(archive, "_rels/.rels", WriteRelationships);
        // The model part's relationships file only lists textures, so it is left out when there
        // are none.
        if (textures.Count > 0)
        {
            WriteEntry(archive, "3D/_rels/3dmodel.model.rels", writer => WriteTextureRelationships(writer, textures));
        }

        WriteEntry(
            archive,
            "3D/3dmodel.model",
            writer => WriteModel(writer, valid, offsets, validColors, textures, filaments));
        foreach (var output in textures)
        {
            // PackagePath keeps a leading slash because the XML refers to parts that way. Zip
            // entry names must not start with one.
            using var textureStream = archive.CreateEntry(output.PackagePath.TrimStart('/'), CompressionLevel.Optimal).Open();
            textureStream.Write(output.Texture.Data.ToArray());
        }

        // This is the FitOnBed result, or true when no bed size was passed.
        return fitted;
    }

    /// <summary>
    /// Each shown object's offset is set so that its bounds' lower corner lands exactly on its
    /// shown minimum. The unshown objects are then moved as one block, keeping their arranged
    /// spacing. The block's leftmost edge goes 10 units right of the shown objects' right edge, and
    /// its lowest Y lines up with their lowest Y. Z is left alone. For example, one shown object at
    /// (0,0,0) with width 20 gives rightEdge 20 and floor 0. Unshown objects with leftEdge -30 and
    /// lowEdge -5 get the nudge (60, 5, 0).
    /// </summary>
    private static void PlaceAsShown(Vector3[] offsets, IReadOnlyList<ModelBounds> bounds, IReadOnlyList<Vector3?> shownMins)
    {
        var rightEdge = float.NegativeInfinity;
        var floor = float.PositiveInfinity;
        for (var index = 0; index < offsets.Length; index++)
        {
            if (shownMins[index] is not { } shownMin)
            {
                continue;
            }

            offsets[index] = shownMin - new Vector3(bounds[index].MinX, bounds[index].MinY, bounds[index].MinZ);
            rightEdge = Math.Max(rightEdge, shownMin.X + bounds[index].SizeX);
            floor = Math.Min(floor, shownMin.Y);
        }

        var unshown = Enumerable.Range(0, offsets.Length).Where(index => shownMins[index] is null).ToArray();
        // Nothing moves when every object was shown. It also stays put when none was shown,
        // because rightEdge is still negative infinity and there is nothing to stand beside.
        if (unshown.Length == 0 || float.IsNegativeInfinity(rightEdge))
        {
            return;
        }

        // The unshown objects come down together around this plate's visible ones.
        const float margin = 10f;
        // These edges include the offsets from arrangement and deltas, so the whole block moves
        // rigidly.
        var leftEdge = unshown.Min(index => bounds[index].MinX + offsets[index].X);
        var lowEdge = unshown.Min(index => bounds[index].MinY + offsets[index].Y);
        var nudge = new Vector3(rightEdge + margin - leftEdge, floor - lowEdge, 0);
        foreach (var index in unshown)
        {
            offsets[index] += nudge;
        }
    }

    /// <summary>
    /// Each distinct group is merged into one box, the union of its members' bounds, and those
    /// boxes are laid out side by side. Every member then receives its cluster's offset, so members
    /// keep their original positions relative to each other. For example, groupIds [5,7,5] make
    /// clusters 5 and 7, in first-seen order, and objects 0 and 2 share cluster 5's offset.
    /// </summary>
    private static Vector3[] ArrangeClusters(IReadOnlyList<ModelBounds> bounds, IReadOnlyList<int> groupIds)
    {
        var groups = groupIds.Distinct().ToArray();
        var clusterBounds = groups.Select(
            groupId =>
            {
                var members = bounds.Where((_, index) => groupIds[index] == groupId).ToArray();
                return new ModelBounds(
                    members.Min(member => member.MinX), members.Min(member => member.MinY), members.Min(member => member.MinZ),
                    members.Max(member => member.MaxX), members.Max(member => member.MaxY), members.Max(member => member.MaxZ));
            }).ToArray();

        var clusterOffsets = PlateArranger.ArrangeSideBySide(clusterBounds);
        // Maps each group id to its offset, relying on ArrangeSideBySide returning the offsets in
        // the same order as clusterBounds.
        var byGroup = groups.Select((groupId, index) => (groupId, offset: clusterOffsets[index])).ToDictionary(item => item.groupId, item => item.offset);
        return groupIds.Select(groupId => byGroup[groupId]).ToArray();
    }

    private static void WriteEntry(ZipArchive archive, string entryName, Action<XmlWriter> write)
    {
        // The stream is declared before the writer, so the writer is disposed first and flushes
        // its buffered XML into the entry before the stream closes.
        using var stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var writer = XmlWriter.Create(
            stream,
            new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
            });
        write(writer);
    }

    /// <summary>
    /// Content types are registered per file extension. Only the image types the textures actually
    /// use are added.
    /// </summary>
    private static void WriteContentTypes(XmlWriter writer, IReadOnlyList<TextureOutput> textures)
    {
        static void WriteDefault(XmlWriter writer, string extension, string contentType)
        {
            writer.WriteStartElement("Default");
            writer.WriteAttributeString("Extension", extension);
            writer.WriteAttributeString("ContentType", contentType);
            writer.WriteEndElement();
        }

        writer.WriteStartDocument();
        writer.WriteStartElement("Types", ContentTypesNamespace);
        WriteDefault(writer, "rels", "application/vnd.openxmlformats-package.relationships+xml");
        WriteDefault(writer, "model", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml");
        // BuildTextureOutputs keeps only png and jpeg, so these two branches cover every texture
        // written. JPEG registers both extensions, while the packaged files use jpg.
        foreach (var contentType in textures.Select(texture => texture.Texture.ContentType).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (contentType.Equals("image/png", StringComparison.OrdinalIgnoreCase))
            {
                WriteDefault(writer, "png", "image/png");
            }
            else if (contentType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase))
            {
                WriteDefault(writer, "jpg", "image/jpeg");
                WriteDefault(writer, "jpeg", "image/jpeg");
            }
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// The package root has a single relationship, to the model part at the same path that Write
    /// uses for it.
    /// </summary>
    private static void WriteRelationships(XmlWriter writer)
    {
        writer.WriteStartDocument();
        writer.WriteStartElement("Relationships", RelationshipsNamespace);
        writer.WriteStartElement("Relationship");
        writer.WriteAttributeString("Id", "rel0");
        writer.WriteAttributeString("Type", ModelRelationshipType);
        writer.WriteAttributeString("Target", "/3D/3dmodel.model");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    private static void WriteTextureRelationships(XmlWriter writer, IReadOnlyList<TextureOutput> textures)
    {
        writer.WriteStartDocument();
        writer.WriteStartElement("Relationships", RelationshipsNamespace);
        // Relationship ids are texture1, texture2 and so on, following the order of textures.
        // Targets reuse the slash-prefixed PackagePath.
        for (var index = 0; index < textures.Count; index++)
        {
            writer.WriteStartElement("Relationship");
            writer.WriteAttributeString("Id", $"texture{index + 1}");
            writer.WriteAttributeString("Type", TextureRelationshipType);
            writer.WriteAttributeString("Target", textures[index].PackagePath);
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    // Assigns each object the filament whose colour it should print in, one colour entry per distinct
    // colour. Objects with per-triangle colours map each palette entry onto that shared colour list.
    private static FilamentPlan PlanFilaments(IReadOnlyList<ModelGeometry> geometries, IReadOnlyList<string?>? fileColors)
    {
        // colors is the shared ordered colour list, and a colour's slot is its zero-based position
        // in it. Filament numbers are slot plus one, with 0 meaning the object has no filament.
        // Matching is case-insensitive, so the first spelling seen is the one stored.
        var colors = new List<string>();
        int AssignSlot(string color)
        {
            var slot = colors.FindIndex(known => known.Equals(color, StringComparison.OrdinalIgnoreCase));
            if (slot < 0)
            {
                slot = colors.Count;
                colors.Add(color);
            }

            return slot;
        }

        var paletteRemaps = new int[geometries.Count][];
        var objectFilaments = new int[geometries.Count];
        for (var index = 0; index < geometries.Count; index++)
        {
            if (HasTriangleColors(geometries[index]))
            {
                // Each palette entry of this object becomes its shared slot. Entries repeated
                // across objects reuse one slot.
                paletteRemaps[index] = geometries[index].TriangleColors!.Palette!.Select(ToHex).Select(AssignSlot).ToArray();
            }

            var fileColor = fileColors is not null && index < fileColors.Count ? fileColors[index] : null;
            // The file colour wins, otherwise the first palette entry is used, otherwise 0. For
            // example, an object A with palette [#FF0000, #00FF00] gets slots 0 and 1 and filament
            // 1. An object B with file colour "#00ff00" is uppercased, matches slot 1 and gets
            // filament 2.
            objectFilaments[index] = fileColor is null
                ? paletteRemaps[index] is { Length: > 0 } colored ? colored[0] + 1 : 0
                : AssignSlot(fileColor.ToUpperInvariant()) + 1;
        }

        return new FilamentPlan(colors, paletteRemaps, objectFilaments);
    }

    // The paint code for a 1-based filament; null leaves the material's colour in charge.
    internal static string? PaintCode(int filament) => filament switch
    {
        1 => "4",
        2 => "8",
        >= 3 and <= 18 => $"{filament - 3:X}C",
        _ => null,
    };

    /// <summary>
    /// Produces #RRGGBB with two uppercase hex digits per channel. For example, R=255, G=128, B=0
    /// gives #FF8000.
    /// </summary>
    private static string ToHex(ModelColor color)
    {
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private static void WriteModel(XmlWriter writer, IReadOnlyList<ModelGeometry> geometries, IReadOnlyList<Vector3> offsets, IReadOnlyList<string>? displayColors, IReadOnlyList<TextureOutput> textures, FilamentPlan filaments)
    {
        writer.WriteStartDocument();
        writer.WriteStartElement("model", CoreNamespace);
        writer.WriteAttributeString("unit", "millimeter");
        // Declares the m prefix on the root, so texture and colour-group elements are written with
        // the materials namespace.
        writer.WriteAttributeString("xmlns", "m", null, MaterialsNamespace);
        if (textures.Count > 0)
        {
            writer.WriteAttributeString("requiredextensions", "m");
        }

        // Each object points at its filament's palette colour, or else at its base material; textured and
        // painted faces override that per triangle.
        writer.WriteStartElement("resources");
        // Ids are laid out as follows: objects 1..N, base materials N+1, texture and group pairs
        // from N+2, and the palette last. With N=3 and two textures, that is objects 1-3,
        // materials 4, textures 5/6 and 7/8, and palette 9.
        var materialResourceId = geometries.Count + 1;
        // WriteMaterials writes one base entry per object, so an object's pindex below can simply
        // be its own index.
        if (displayColors is { Count: > 0 })
        {
            WriteMaterials(writer, materialResourceId, displayColors, geometries.Count);
        }

        foreach (var texture in textures)
        {
            WriteTextureResources(writer, texture);
        }

        var paletteId = geometries.Count + 2 + (textures.Count * 2);
        if (filaments.Colors.Count > 0)
        {
            WritePalette(writer, paletteId, filaments.Colors);
        }

        // An object with a filament points at the palette slot filament minus one. Otherwise it
        // points at its own base material when display colours exist, and otherwise it gets no
        // object-level property.
        for (var index = 0; index < geometries.Count; index++)
        {
            var filament = filaments.ObjectFilaments[index];
            WriteObject(
                writer,
                index + 1,
                geometries[index],
                filament > 0 ? paletteId : displayColors is { Count: > 0 } ? materialResourceId : null,
                filament > 0 ? filament - 1 : displayColors is { Count: > 0 } ? index : null,
                textures.Where(texture => texture.ObjectIndex == index).ToArray(),
                paletteId,
                filaments.PaletteRemaps[index],
                filament);
        }

        writer.WriteEndElement();
        writer.WriteStartElement("build");
        // Each build item references object index+1, matching the object ids written above, and
        // carries that object's offset.
        for (var index = 0; index < geometries.Count; index++)
        {
            WriteBuildItem(writer, index + 1, offsets[index]);
        }

        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// Writes the image reference, then a group listing its UV pairs. A triangle's p1 to p3 are
    /// indexes into this group's coordinate list.
    /// </summary>
    private static void WriteTextureResources(XmlWriter writer, TextureOutput output)
    {
        writer.WriteStartElement("m", "texture2d", MaterialsNamespace);
        writer.WriteAttributeString("id", output.TextureResourceId.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("path", output.PackagePath);
        writer.WriteAttributeString("contenttype", output.Texture.ContentType);
        writer.WriteAttributeString("tilestyleu", output.Texture.TileStyleU);
        writer.WriteAttributeString("tilestylev", output.Texture.TileStyleV);
        writer.WriteAttributeString("filter", output.Texture.Filter);
        writer.WriteEndElement();

        writer.WriteStartElement("m", "texture2dgroup", MaterialsNamespace);
        writer.WriteAttributeString("id", output.GroupResourceId.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("texid", output.TextureResourceId.ToString(CultureInfo.InvariantCulture));
        // Coordinates are flat u,v pairs. The loop stops at the last complete pair, so an odd
        // trailing value is not written.
        for (var index = 0; index + 1 < output.Texture.Coordinates.Count; index += 2)
        {
            writer.WriteStartElement("m", "tex2coord", MaterialsNamespace);
            writer.WriteAttributeString("u", output.Texture.Coordinates[index].ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("v", output.Texture.Coordinates[index + 1].ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    private static void WriteMaterials(XmlWriter writer, int materialResourceId, IReadOnlyList<string> colors, int objectCount)
    {
        writer.WriteStartElement("basematerials");
        writer.WriteAttributeString("id", materialResourceId.ToString(CultureInfo.InvariantCulture));
        for (var index = 0; index < objectCount; index++)
        {
            writer.WriteStartElement("base");
            writer.WriteAttributeString("name", $"Model {index + 1} color");
            // Colours wrap by modulo when fewer colours than objects are given.
            writer.WriteAttributeString("displaycolor", colors[index % colors.Count]);
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    private static bool HasTriangleColors(ModelGeometry geometry)
    {
        var map = geometry.TriangleColors;
        // Requires a non-empty palette and at least one palette index per triangle. For example,
        // 12 indices make 4 triangles, which need 4 or more entries.
        return map?.Palette is { Count: > 0 } && map.PaletteIndexPerTriangle.Count >= geometry.Indices.Count / 3;
    }

    private static void WritePalette(XmlWriter writer, int resourceId, IReadOnlyList<string> palette)
    {
        writer.WriteStartElement("m", "colorgroup", MaterialsNamespace);
        writer.WriteAttributeString("id", resourceId.ToString(CultureInfo.InvariantCulture));
        foreach (var color in palette)
        {
            writer.WriteStartElement("m", "color", MaterialsNamespace);
            writer.WriteAttributeString("color", color);
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Each triangle takes the first valid texture mapping if there is one, then its palette
    /// colour, then the object's own paint code.
    /// </summary>
    private static void WriteObject(XmlWriter writer, int objectId, ModelGeometry geometry, int? materialResourceId, int? materialIndex, IReadOnlyList<TextureOutput> textures, int paletteId, IReadOnlyList<int>? paletteRemap, int ownFilament)
    {
        // Without a palette of its own, a model with a filament has every untextured face painted in it.
        var ownCode = paletteRemap is null && ownFilament > 0 ? PaintCode(ownFilament) : null;
        // Entry i of this array is the paint code for the object's palette entry i, reached
        // through its shared slot plus one.
        var paintCodes = paletteRemap?.Select(index => PaintCode(index + 1)).ToArray();
        // A palette-backed face gets its colour's paint code, or none when that colour has no code.
        var paletteIndices = paletteRemap is null ? null : geometry.TriangleColors!.PaletteIndexPerTriangle;
        var paletteIdText = paletteId.ToString(CultureInfo.InvariantCulture);

        writer.WriteStartElement("object");
        writer.WriteAttributeString("id", objectId.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("type", "model");
        // Both values are needed because pindex only means something together with its pid.
        if (materialResourceId is { } resourceId && materialIndex is { } materialIndexValue)
        {
            writer.WriteAttributeString("pid", resourceId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("pindex", materialIndexValue.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteStartElement("mesh");
        writer.WriteStartElement("vertices");
        // Vertices are written in groups of three floats. Invariant culture keeps the decimal
        // point a dot in any locale.
        for (var index = 0; index + 2 < geometry.Vertices.Count; index += 3)
        {
            writer.WriteStartElement("vertex");
            writer.WriteAttributeString("x", geometry.Vertices[index].ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y", geometry.Vertices[index + 1].ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("z", geometry.Vertices[index + 2].ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteStartElement("triangles");
        for (var index = 0; index + 2 < geometry.Indices.Count; index += 3)
        {
            var triangleIndex = index / 3;
            writer.WriteStartElement("triangle");
            writer.WriteAttributeString("v1", geometry.Indices[index].ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("v2", geometry.Indices[index + 1].ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("v3", geometry.Indices[index + 2].ToString(CultureInfo.InvariantCulture));
            // A texture only applies to this triangle if all three of its coordinate indices fall
            // inside that texture's coordinate list.
            var texture = textures.FirstOrDefault(candidate => HasMapping(candidate.Texture, triangleIndex));
            if (texture is not null)
            {
                var coordinateBase = triangleIndex * 3;
                writer.WriteAttributeString("pid", texture.GroupResourceId.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("p1", texture.Texture.TriangleCoordinateIndices[coordinateBase].ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("p2", texture.Texture.TriangleCoordinateIndices[coordinateBase + 1].ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("p3", texture.Texture.TriangleCoordinateIndices[coordinateBase + 2].ToString(CultureInfo.InvariantCulture));
            }
            else if (paletteIndices is not null)
            {
                writer.WriteAttributeString("pid", paletteIdText);
                // Only p1 is written, so the whole triangle uses one palette colour: the shared
                // slot of its palette index.
                writer.WriteAttributeString("p1", paletteRemap![paletteIndices[triangleIndex]].ToString(CultureInfo.InvariantCulture));
                // When the slot has no paint code, the triangle keeps only its colour-group
                // reference.
                if (paintCodes![paletteIndices[triangleIndex]] is { } faceCode)
                {
                    writer.WriteAttributeString("paint_color", faceCode);
                }
            }
            else if (ownCode is not null)
            {
                writer.WriteAttributeString("paint_color", ownCode);
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Returns false when the triangle has no entry or an index is out of range. For example, with
    /// 6 coordinate floats (3 pairs), triangle 2 needs entries 6 to 8, each between 0 and 2.
    /// </summary>
    private static bool HasMapping(ModelTexture texture, int triangleIndex)
    {
        var coordinateBase = triangleIndex * 3;
        if (coordinateBase + 2 >= texture.TriangleCoordinateIndices.Count)
        {
            return false;
        }

        var coordinateCount = texture.Coordinates.Count / 2;
        return texture.TriangleCoordinateIndices[coordinateBase] >= 0
            && texture.TriangleCoordinateIndices[coordinateBase] < coordinateCount
            && texture.TriangleCoordinateIndices[coordinateBase + 1] >= 0
            && texture.TriangleCoordinateIndices[coordinateBase + 1] < coordinateCount
            && texture.TriangleCoordinateIndices[coordinateBase + 2] >= 0
            && texture.TriangleCoordinateIndices[coordinateBase + 2] < coordinateCount;
    }

    /// <summary>
    /// Each kept texture takes two consecutive ids, texture then group, starting after the
    /// base-material id N+1. Empty images, ones with no UV pair, and types other than png or jpeg
    /// are skipped.
    /// </summary>
    private static IReadOnlyList<TextureOutput> BuildTextureOutputs(IReadOnlyList<ModelGeometry> geometries)
    {
        var outputs = new List<TextureOutput>();
        var resourceId = geometries.Count + 2;
        for (var objectIndex = 0; objectIndex < geometries.Count; objectIndex++)
        {
            var textures = geometries[objectIndex].Textures ?? Array.Empty<ModelTexture>();
            for (var textureIndex = 0; textureIndex < textures.Count; textureIndex++)
            {
                var texture = textures[textureIndex];
                if (texture.Data.Count == 0 || texture.Coordinates.Count < 2)
                {
                    continue;
                }

                if (!texture.ContentType.Equals("image/png", StringComparison.OrdinalIgnoreCase)
                    && !texture.ContentType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var extension = texture.ContentType.Equals("image/png", StringComparison.OrdinalIgnoreCase)
                    ? "png"
                    : "jpg";
                // File names use the original 1-based texture position, so skipped textures leave
                // gaps in the numbering.
                outputs.Add(new TextureOutput(
                    objectIndex,
                    texture,
                    resourceId++,
                    resourceId++,
                    $"/3D/Textures/model-{objectIndex + 1}-texture-{textureIndex + 1}.{extension}"));
            }
        }

        return outputs;
    }

    private static void WriteBuildItem(XmlWriter writer, int objectId, Vector3 offset)
    {
        writer.WriteStartElement("item");
        writer.WriteAttributeString("objectid", objectId.ToString(CultureInfo.InvariantCulture));
        // These are 12 numbers of an affine transform: an identity 3x3 part followed by the
        // translation. The object is moved by the offset without rotation or scaling.
        writer.WriteAttributeString(
            "transform",
            string.Join(' ', new[] { "1", "0", "0", "0", "1", "0", "0", "0", "1", offset.X.ToString(CultureInfo.InvariantCulture), offset.Y.ToString(CultureInfo.InvariantCulture), offset.Z.ToString(CultureInfo.InvariantCulture) }));
        writer.WriteEndElement();
    }

    /// <summary>
    /// Links a texture to its object, its two resource ids and its path in the package.
    /// </summary>
    private sealed record TextureOutput(
        int ObjectIndex,
        ModelTexture Texture,
        int TextureResourceId,
        int GroupResourceId,
        string PackagePath);

    /// <summary>
    /// Colors holds the shared slot list, PaletteRemaps holds per-object palette-to-slot arrays
    /// (null without triangle colours), and ObjectFilaments holds 1-based filaments, where 0 means
    /// none.
    /// </summary>
    private sealed record FilamentPlan(IReadOnlyList<string> Colors, IReadOnlyList<int[]> PaletteRemaps, IReadOnlyList<int> ObjectFilaments);
}
