/*
 * Reads filament colours and per-object and per-part filament-slot assignments out of a zip-based
 * print project, so that callers can map an object or part id to a colour. Read prefers a JSON
 * settings entry and otherwise falls back to an INI-style settings entry; each is paired with an
 * XML model-settings entry that supplies the slot numbers. Lookups then go from id to one-based
 * slot to colour. Malformed data that raises one of the caught exception types yields the shared
 * empty instance instead of an error.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
/// Reads the filament colours and the per-object tool assignments embedded in a three-dimensional
/// print project bundle.
/// </summary>
internal sealed class ThreeMfSlicerProjectColors
{
    /// <summary>
    /// Entries whose uncompressed length exceeds 8 MiB are treated as absent, and the reader
    /// returns an empty result for them.
    /// </summary>
    private const long MaxConfigBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Shared instance with no colours and no assignments, so every lookup on it returns null.
    /// </summary>
    private static readonly ThreeMfSlicerProjectColors Empty = new(
        Array.Empty<ModelColor?>(),
        new Dictionary<int, int>(),
        new Dictionary<int, int>());

    private readonly IReadOnlyList<ModelColor?> _filamentColors;
    private readonly IReadOnlyDictionary<int, int> _objectExtruders;
    private readonly IReadOnlyDictionary<int, int> _partExtruders;

    private ThreeMfSlicerProjectColors(
        IReadOnlyList<ModelColor?> filamentColors,
        IReadOnlyDictionary<int, int> objectExtruders,
        IReadOnlyDictionary<int, int> partExtruders)
    {
        _filamentColors = filamentColors;
        _objectExtruders = objectExtruders;
        _partExtruders = partExtruders;
    }

    public ModelColor? ColorFor(int objectId)
    {
        // Objects without an assignment default to slot 1, so they take the first filament colour;
        // ColorForPart returns null instead.
        var extruder = _objectExtruders.GetValueOrDefault(objectId, 1);
        return FilamentColor(extruder);
    }

    /// <summary>
    /// Gets the colour of an assigned one-based filament slot.
    /// </summary>
    /// <param name="extruder">The assigned one-based filament slot.</param>
    /// <returns>The filament colour, or <see langword="null"/> when absent.</returns>
    public ModelColor? FilamentColor(int extruder)
    {
        // Slots are one-based, so slot 2 with three colours reads index 1; slot 0, negative slots
        // and slots past the list return null.
        return extruder >= 1 && extruder <= _filamentColors.Count
            ? _filamentColors[extruder - 1]
            : null;
    }

    public ModelColor? ColorForPart(int partId)
    {
        // A part with no mapped slot returns null rather than a default, leaving the fallback to
        // the caller.
        return _partExtruders.TryGetValue(partId, out var extruder)
            ? FilamentColor(extruder)
            : null;
    }

    public static ThreeMfSlicerProjectColors Read(IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        try
        {
            // The JSON settings entry is checked first, so when both settings entries exist the
            // INI one is never read.
            if (entries.TryGetValue("Metadata/project_settings.config", out var orca))
            {
                // A missing model-settings entry passes null, which gives empty assignment maps.
                var extruders = ReadExtruders(entries.GetValueOrDefault("Metadata/model_settings.config"));
                return new ThreeMfSlicerProjectColors(
                    ReadJsonFilamentColors(orca),
                    extruders.Objects,
                    extruders.Parts);
            }
            if (entries.TryGetValue("Metadata/Slic3r_PE.config", out var prusa))
            {
                var extruders = ReadExtruders(entries.GetValueOrDefault("Metadata/Slic3r_PE_model.config"));
                return new ThreeMfSlicerProjectColors(
                    ReadIniFilamentColors(prusa),
                    extruders.Objects,
                    extruders.Parts);
            }
        }
        catch (Exception exception) when (
            exception is IOException
            or InvalidDataException
            or JsonException
            or XmlException)
        {
            // The Slicer project is optional metadata; ignore unreadable or malformed data.
        }
        // Reached when neither settings entry exists or when a caught exception is thrown; other
        // exception types propagate.
        return Empty;
    }

    private static IReadOnlyList<ModelColor?> ReadJsonFilamentColors(ZipArchiveEntry entry)
    {
        if (entry.Length > MaxConfigBytes) return Array.Empty<ModelColor?>();

        using var stream = entry.Open();
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("filament_colour", out var colours)
            || colours.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<ModelColor?>();
        }
        // Each array element keeps its position, and non-string or unparsable entries become null,
        // so indexes stay aligned with slot numbers.
        return colours.EnumerateArray().Select(color =>
            color.ValueKind != JsonValueKind.String
                || !ModelColor.TryParse(color.GetString(), out var parsed)
                ? (ModelColor?)null
                : parsed).ToArray();
    }

    private static IReadOnlyList<ModelColor?> ReadIniFilamentColors(ZipArchiveEntry entry)
    {
        if (entry.Length > MaxConfigBytes) return Array.Empty<ModelColor?>();

        string[] extruders = Array.Empty<string>();
        string[] filaments = Array.Empty<string>();
        using (var reader = new StreamReader(entry.Open()))
        {
            while (reader.ReadLine() is { } line)
            {
                var equals = line.IndexOf('=');
                // Lines without '=' carry no key and are skipped.
                if (equals < 0) continue;

                // Leading ';' characters are stripped from the key, so commented lines such as ";
                // filament_colour = ..." are also read. If a key repeats, the last line wins.
                var key = line[..equals].Trim().TrimStart(';').Trim();
                var values = line[(equals + 1)..]
                    .Split(';')
                    .Select(value => value.Trim().Trim('"'))
                    .ToArray();
                if (key == "extruder_colour") extruders = values;
                else if (key == "filament_colour") filaments = values;
            }
        }
        // The result is as long as the longer of the two lists. For each slot the extruder colour
        // wins when it parses; otherwise the filament colour is used. For example, two extruder
        // entries and three filament entries give three slots, and slot 3 can only come from the
        // filament list.
        var result = new ModelColor?[Math.Max(extruders.Length, filaments.Length)];
        for (var index = 0; index < result.Length; ++index)
        {
            if (index < extruders.Length && ModelColor.TryParse(extruders[index], out var extruder))
                result[index] = extruder;
            else if (index < filaments.Length && ModelColor.TryParse(filaments[index], out var filament))
                result[index] = filament;
        }
        return result;
    }

    private static (IReadOnlyDictionary<int, int> Objects, IReadOnlyDictionary<int, int> Parts) ReadExtruders(
        ZipArchiveEntry? entry)
    {
        var objects = new Dictionary<int, int>();
        var parts = new Dictionary<int, int>();
        // A null or oversized entry yields empty maps.
        if (entry is null || entry.Length > MaxConfigBytes) return (objects, parts);

        // Only the part's direct metadata children are checked, the key is matched
        // case-insensitively, and values below 1 are raised to 1.
        static int? ExtruderOf(XElement element)
        {
            return int.TryParse(
                    (string?)element.Elements()
                        .FirstOrDefault(child => child.Name.LocalName == "metadata"
                            && string.Equals(
                                (string?)child.Attribute("key"),
                                "extruder",
                                StringComparison.OrdinalIgnoreCase))?.Attribute("value"),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var extruder)
                ? Math.Max(extruder, 1)
                : null;
        }

        using var input = entry.Open();
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        // Elements are matched by local name only, so any namespace is accepted.
        foreach (var element in XDocument.Load(reader).Descendants().Where(element => element.Name.LocalName == "object"))
        {
            if (!int.TryParse((string?)element.Attribute("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var objectId))
                continue;
            // Direct children are searched before all descendants, so the object's own metadata
            // wins. When it has none, the first nested metadata with an extruder key, such as a
            // part's, supplies the object's slot.
            if (int.TryParse(
                    (string?)element.Elements().Concat(element.Descendants())
                        .FirstOrDefault(element => element.Name.LocalName == "metadata"
                            && string.Equals(
                                (string?)element.Attribute("key"),
                                "extruder",
                                StringComparison.OrdinalIgnoreCase))?.Attribute("value"),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var extruder))
            {
                // A repeated object id overwrites the earlier assignment.
                objects[objectId] = Math.Max(extruder, 1);
            }
            // Only direct part children are read.
            foreach (var part in element.Elements().Where(element => element.Name.LocalName == "part"))
            {
                if (!int.TryParse((string?)part.Attribute("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var partId))
                    continue;
                // Parts without extruder metadata stay unmapped, so ColorForPart returns null for
                // them.
                if (ExtruderOf(part) is { } partExtruder)
                    parts[partId] = partExtruder;
            }
        }
        return (objects, parts);
    }
}
