/*
 * Reads a 3MF package, which is a zip archive, and summarizes its text metadata, geometry counts,
 * materials, textures, print settings and whether it has a thumbnail into one
 * ThreeMfPackageMetadata record. Analyze walks the archive entries once. Entry paths alone flag
 * thumbnails and print artifacts, while .xml, .model, .rels and .config entries are streamed
 * element by element. ReadShortElementText and ApplyMetadata fill local accumulators, and
 * AddLimited caps every name set. Cancellation returns an empty result instead of throwing, and an
 * entry with malformed XML is abandoned without stopping the scan.
 */
using System.IO.Compression;
using System.Xml;

namespace ModelLibrary.Rendering.Analysis;

public static class ThreeMfPackageAnalyzer
{
    /// <summary>
    /// Metadata with these names, compared case-insensitively, is never listed as custom metadata;
    /// a name that also contains a print keyword is still listed as print metadata.
    /// </summary>
    private static readonly HashSet<string> StandardMetadataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Title", "Description", "Designer", "Creator", "Author", "CreationDate", "Created", "ModificationDate", "Modified",
        "Application", "Copyright", "LicenseTerms", "Rating"
    };
    /// <summary>
    /// Matched as case-insensitive substrings of a metadata name, so "BedTemperature" contains
    /// "bed" and counts as print metadata.
    /// </summary>
    private static readonly string[] PrintKeywords = ["print", "slicer", "slice", "layer", "filament", "nozzle", "bed", "profile", "machine", "plate"];

    /// <summary>
    /// ZipFile.OpenRead throws for a missing file or an invalid zip; those exceptions reach the
    /// caller.
    /// </summary>
    public static ThreeMfPackageMetadata Analyze(string path, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(path);
        // Each text field keeps the first non-blank value found, so archive entry order decides
        // whether core.xml or model metadata supplies it.
        string? title = null;
        string? description = null;
        string? creator = null;
        string? created = null;
        string? modified = null;
        string? application = null;
        // Case-insensitive sets store "Millimeter" and "millimeter" once.
        var units = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var materials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var textures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var print = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var custom = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int objectCount = 0, componentCount = 0, itemCount = 0, transformCount = 0, colorCount = 0, relationshipCount = 0;
        bool hasThumbnail = false;
        foreach (var entry in archive.Entries)
        {
            // Checked once per entry before it is opened; partial counts are discarded.
            if (cancellationToken.IsCancellationRequested) return CanceledMetadata();
            // Backslashes become '/' so the later path tests for "docProps/core.xml" and
            // "metadata/" also match archives written with Windows separators.
            var entryPath = entry.FullName.Replace('\\', '/');
            var entryName = Path.GetFileName(entryPath);
            if (LooksLikeThumbnail(entryPath)) hasThumbnail = true;
            if (LooksLikePrintArtifact(entryPath)) AddLimited(print, entryName);
            // Only these four extensions are parsed; images, G-code and other entries contribute
            // only through the two name checks above.
            if (!entryPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && !entryPath.EndsWith(".model", StringComparison.OrdinalIgnoreCase)
                && !entryPath.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                && !entryPath.EndsWith(".config", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var stream = entry.Open();
                // DTDs are prohibited and there is no resolver, so no external content is fetched;
                // CloseInput false leaves the entry stream to its own using.
                using var reader = XmlReader.Create(stream, SafeReaderSettings());
                int xmlNodes = 0;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) continue;
                    // Masking with 0xFFFF polls the token only on every 65,536th element, e.g. the
                    // 65,536th and 131,072nd, so large mesh parts are not slowed by a check per
                    // element.
                    if ((++xmlNodes & 0xFFFF) == 0 && cancellationToken.IsCancellationRequested) return CanceledMetadata();
                    var local = reader.LocalName;
                    if (entryPath.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) && local.Equals("Relationship", StringComparison.OrdinalIgnoreCase))
                    {
                        relationshipCount++;
                        var target = reader.GetAttribute("Target") ?? string.Empty;
                        var type = reader.GetAttribute("Type") ?? string.Empty;
                        if (target.Contains("thumbnail", StringComparison.OrdinalIgnoreCase) || type.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)) hasThumbnail = true;
                        continue;
                    }
                    // Core properties are matched by local name only, so prefixes such as dc: or
                    // dcterms: do not matter; lastmodifiedby fills creator only if no creator was
                    // read first.
                    if (entryPath.EndsWith("docProps/core.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        var coreName = local.ToLowerInvariant();
                        if (coreName is not ("title" or "description" or "creator" or "created" or "modified" or "lastmodifiedby")) continue;
                        // Reading the text moves the reader to this element's end tag, so the
                        // outer loop resumes after it.
                        var value = ReadShortElementText(reader);
                        switch (coreName)
                        {
                            case "title": title ??= value; break;
                            case "description": description ??= value; break;
                            case "creator": creator ??= value; break;
                            case "created": created ??= value; break;
                            case "modified": modified ??= value; break;
                            case "lastmodifiedby": creator ??= value; break;
                        }
                        continue;
                    }
                    if (entryPath.EndsWith("docProps/app.xml", StringComparison.OrdinalIgnoreCase) && local.Equals("Application", StringComparison.OrdinalIgnoreCase))
                    {
                        application ??= ReadShortElementText(reader);
                        continue;
                    }
                    // Remaining elements from every parsed entry, including non-Relationship
                    // elements in .rels and .config, are dispatched by lowercase local name.
                    switch (local.ToLowerInvariant())
                    {
                        // Each model element adds its unit, and differing units are later joined
                        // with commas; a model without a unit attribute adds nothing.
                        case "model": AddLimited(units, reader.GetAttribute("unit")); break;
                        // Labels the object by name, then part number, then id, taking the first
                        // of these that is present. A slicer's .config entry repeats its objects
                        // as settings, so only model parts count them.
                        case "object" when !entryPath.EndsWith(".config", StringComparison.OrdinalIgnoreCase): objectCount++; AddLimited(objects, reader.GetAttribute("name") ?? reader.GetAttribute("partnumber") ?? reader.GetAttribute("id")); break;
                        case "component":
                            componentCount++;
                            // A transform is counted only for a component or item with a non-blank
                            // transform attribute, so transformCount never exceeds componentCount
                            // plus itemCount.
                            if (!string.IsNullOrWhiteSpace(reader.GetAttribute("transform"))) transformCount++;
                            break;
                        case "item":
                            itemCount++;
                            if (!string.IsNullOrWhiteSpace(reader.GetAttribute("transform"))) transformCount++;
                            break;
                        case "basematerials": AddLimited(materials, reader.GetAttribute("name")); break;
                        case "base":
                            AddLimited(materials, reader.GetAttribute("name"));
                            // A base material with a display color also raises colorCount,
                            // alongside color elements.
                            if (!string.IsNullOrWhiteSpace(reader.GetAttribute("displaycolor"))) colorCount++;
                            break;
                        // Fixed labels mark that a group exists; the set keeps one copy however
                        // many groups appear.
                        case "colorgroup": AddLimited(materials, "Color group"); break;
                        case "color": colorCount++; break;
                        case "texture2d": AddLimited(textures, reader.GetAttribute("path") ?? reader.GetAttribute("name") ?? reader.GetAttribute("id")); break;
                        case "texture2dgroup": AddLimited(materials, "Texture group"); break;
                        case "metadata":
                            // Unnamed metadata is listed under "Metadata".
                            var name = reader.GetAttribute("name") ?? "Metadata";
                            var value = ReadShortElementText(reader);
                            ApplyMetadata(name, value, ref title, ref description, ref creator, ref created, ref modified, ref application, print, custom);
                            break;
                    }
                }
            }
            catch (XmlException) { }
        }
        // Millimeter is used when no model element declared a unit, matching the 3MF default.
        return new ThreeMfPackageMetadata(title, description, creator, created, modified, application, units.Count == 0 ? "millimeter" : string.Join(", ", units), objectCount, objects.ToArray(), componentCount, itemCount, transformCount, materials.ToArray(), colorCount, textures.ToArray(), print.ToArray(), hasThumbnail, relationshipCount, custom.ToArray());
    }

    /// <summary>
    /// Every count is zero and every list is empty, the same as the result for an archive with no
    /// recognized content.
    /// </summary>
    private static ThreeMfPackageMetadata CanceledMetadata() =>
        new(null, null, null, null, null, null, "millimeter", 0, Array.Empty<string>(), 0, 0, 0, Array.Empty<string>(), 0, Array.Empty<string>(), Array.Empty<string>(), false, 0, Array.Empty<string>());
    private static XmlReaderSettings SafeReaderSettings() => new() { IgnoreWhitespace = true, IgnoreComments = true, IgnoreProcessingInstructions = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false };
    /// <summary>
    /// Concatenates the text, CDATA and significant whitespace of every descendant up to the
    /// element's own end tag, trims it, returns null when nothing is left, and cuts text longer
    /// than 500 characters to 500 plus an ellipsis. An empty element returns null without moving
    /// the reader.
    /// </summary>
    private static string? ReadShortElementText(XmlReader reader)
    {
        if (reader.IsEmptyElement) return null;
        int startDepth = reader.Depth;
        string value = string.Empty;
        while (reader.Read())
        {
            // Comparing depth stops at this element's end tag, not at a nested child's.
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == startDepth) break;
            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace) value += reader.Value;
        }
        value = value.Trim();
        return value.Length == 0 ? null : value.Length > 500 ? value[..500] + "…" : value;
    }
    /// <summary>
    /// Only non-blank values fill standard fields, first value wins. Every metadata entry, blank or
    /// not, is then listed as print metadata if its name has a print keyword, otherwise as custom
    /// if its name is not standard. For example, "Title" with "Bracket" sets title and is not
    /// listed, while "nozzle_diameter" with "0.4" adds "nozzle_diameter: 0.4" to the print list.
    /// </summary>
    private static void ApplyMetadata(string name, string? value, ref string? title, ref string? description, ref string? creator, ref string? created, ref string? modified, ref string? application, HashSet<string> printMetadata, HashSet<string> customMetadata)
    {
        if (!string.IsNullOrWhiteSpace(value))
            switch (name.ToLowerInvariant())
            {
                case "title": title ??= value; break;
                case "description": description ??= value; break;
                case "designer" or "creator" or "author": creator ??= value; break;
                case "created" or "creationdate": created ??= value; break;
                case "modified" or "modificationdate": modified ??= value; break;
                case "application": application ??= value; break;
            }
        var line = string.IsNullOrWhiteSpace(value) ? name : $"{name}: {value}";
        if (PrintKeywords.Any(keyword => name.Contains(keyword, StringComparison.OrdinalIgnoreCase))) AddLimited(printMetadata, line);
        else if (!StandardMetadataNames.Contains(name)) AddLimited(customMetadata, line);
    }
    /// <summary>
    /// Both tests must hold: "Metadata/thumbnail.png" qualifies, "thumbnail.bmp" does not.
    /// </summary>
    private static bool LooksLikeThumbnail(string path) => path.Contains("thumbnail", StringComparison.OrdinalIgnoreCase) && (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The path must contain "metadata/" and then end in .config or .gcode or contain "slice" or
    /// "print", so "Metadata/plate_1.gcode" qualifies but "3D/print.model" does not.
    /// </summary>
    private static bool LooksLikePrintArtifact(string path) => path.Contains("metadata/", StringComparison.OrdinalIgnoreCase) && (path.EndsWith(".config", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase) || path.Contains("slice", StringComparison.OrdinalIgnoreCase) || path.Contains("print", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Null or blank values are ignored. Others are trimmed, and text over 160 characters is cut to
    /// 160 plus an ellipsis. Once a set holds 24 values, later ones are dropped even if they are
    /// distinct, and values that are equal after trimming count once.
    /// </summary>
    private static void AddLimited(HashSet<string> values, string? value)
    {
        const int maxValues = 24; const int maxLength = 160;
        if (values.Count >= maxValues || string.IsNullOrWhiteSpace(value)) return;
        var text = value.Trim(); values.Add(text.Length > maxLength ? text[..maxLength] + "…" : text);
    }
}
