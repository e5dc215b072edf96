/*
 * Turns a .3mf zip archive into a ThreeMfColorIntent: an ordered palette of #RRGGBB or #RRGGBBAA
 * strings, plus maps from object and part ids to zero-based palette indexes. Colors in the model
 * XML are tried first. Only if none parse does Read take filament colors from the project settings
 * JSON and extruder numbers from the model settings XML. Any archive, JSON, XML or I/O error, a
 * missing file or another extension yields an empty intent.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// Reads the color declaration of a .3mf archive: core material colors first,
/// otherwise the project filament colors with their object and part extruder assignments.
/// </summary>
internal static class ThreeMfColorIntentReader {
	internal const string UnreadableColor = "#808080";
	/// <summary>
	/// Compared with the uncompressed size the zip entry reports; larger config files are treated
	/// as absent.
	/// </summary>
	private const long MaxConfigBytes = 8 * 1024 * 1024;

	public static ThreeMfColorIntent Read(string path) {
		if (!Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) {
			return Empty();
		}
		try {
			using ZipArchive archive = ZipFile.OpenRead(path);
			IReadOnlyList<string> coreColors = ReadCoreColors(archive);
			// Core colors win outright, so the object map stays empty and the project config files
			// are never opened.
			if (coreColors.Count > 0) {
				return new ThreeMfColorIntent(coreColors, new Dictionary<int, int>());
			}
			IReadOnlyList<string> projectColors = ReadProjectColors(archive);
			(IReadOnlyDictionary<int, int> objectColors, IReadOnlyDictionary<int, int> partColors) = ReadAssignments(archive, projectColors.Count);
			return new ThreeMfColorIntent(projectColors, objectColors) {
				FromProjectFilaments = projectColors.Count > 0,
				PartColorIndexes = partColors
			};
		}
		catch (Exception exception) when (exception is InvalidDataException or JsonException or XmlException or IOException) {
			return Empty();
		}
	}

	private static IReadOnlyList<string> ReadCoreColors(ZipArchive archive) {
		// Prefers the standard 3D/3dmodel.model entry, with separators and any leading slash
		// normalized. Otherwise it takes the first entry anywhere whose name ends in .model.
		ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(item => Normalize(item.FullName).Equals("3D/3dmodel.model", StringComparison.OrdinalIgnoreCase))
			?? archive.Entries.FirstOrDefault(item => item.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase));
		if (entry is null) {
			return Array.Empty<string>();
		}
		using Stream stream = entry.Open();
		// Base elements (displaycolor attribute) and color elements (color attribute) are matched
		// by local name, so the XML namespace does not matter. Their document order becomes the
		// palette order.
		return KeepPositions(XDocument.Load(stream).Descendants()
			.Where(element => element.Name.LocalName is "base" or "color")
			.Select(element => NormalizeColor((string?)element.Attribute(element.Name.LocalName == "base" ? "displaycolor" : "color"))));
	}

	private static IReadOnlyList<string> KeepPositions(IEnumerable<string?> colors) {
		List<string?> list = colors.ToList();
		// Keeps indexes aligned with the source. For example, [null, "#FF0000"] becomes
		// ["#808080", "#FF0000"], but [null, null] becomes empty so the caller sees no colors at
		// all.
		if (!list.Any(color => color is not null)) {
			return Array.Empty<string>();
		}
		return list.Select(color => color ?? UnreadableColor).ToArray();
	}

	private static IReadOnlyList<string> ReadProjectColors(ZipArchive archive) {
		ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(item => Normalize(item.FullName).Equals("Metadata/project_settings.config", StringComparison.OrdinalIgnoreCase));
		if (entry is null || entry.Length > MaxConfigBytes) {
			return Array.Empty<string>();
		}
		using Stream stream = entry.Open();
		using JsonDocument document = JsonDocument.Parse(stream);
		// The key may sit at any depth; the first match in document order is used.
		if (FindFilamentColors(document.RootElement) is not { } colorsElement) {
			return Array.Empty<string>();
		}
		List<string?> colors = [];
		CollectColors(colorsElement, colors);
		return KeepPositions(colors);
	}

	private static (IReadOnlyDictionary<int, int> ObjectColors, IReadOnlyDictionary<int, int> PartColors) ReadAssignments(ZipArchive archive, int colorCount) {
		Dictionary<int, int> objectColors = new();
		Dictionary<int, int> partColors = new();
		if (colorCount == 0) {
			return (objectColors, partColors);
		}
		ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(item => Normalize(item.FullName).Equals("Metadata/model_settings.config", StringComparison.OrdinalIgnoreCase));

		int? ExtruderIndex(XElement owner) {
			string? value = (string?)owner.Elements()
				.FirstOrDefault(element => element.Name.LocalName == "metadata"
					&& string.Equals((string?)element.Attribute("key"), "extruder", StringComparison.OrdinalIgnoreCase))
				?.Attribute("value");
			// Extruder numbers in the file count from 1. With 4 colors, "1" maps to index 0, while
			// "5", "0" and non-numbers are rejected.
			if (!int.TryParse(value, out int extruder) || extruder - 1 < 0 || extruder - 1 >= colorCount) {
				return null;
			}
			return extruder - 1;
		}

		if (entry is null || entry.Length > MaxConfigBytes) {
			return (objectColors, partColors);
		}
		using Stream stream = entry.Open();
		foreach (XElement modelObject in XDocument.Load(stream).Descendants().Where(element => element.Name.LocalName == "object")) {
			if (!int.TryParse((string?)modelObject.Attribute("id"), out int objectId)) {
				continue;
			}
			int? objectIndex = ExtruderIndex(modelObject);
			if (objectIndex is { } index) {
				objectColors[objectId] = index;
			}
			foreach (XElement part in modelObject.Elements().Where(element => element.Name.LocalName == "part")) {
				// A part without its own valid extruder inherits its object's index. If neither
				// has one, the part is left out of the map.
				if (int.TryParse((string?)part.Attribute("id"), out int partId) && (ExtruderIndex(part) ?? objectIndex) is { } partIndex) {
					partColors[partId] = partIndex;
				}
			}
		}
		return (objectColors, partColors);
	}

	public static string? NormalizeColor(string? value) {
		if (string.IsNullOrWhiteSpace(value)) {
			return null;
		}
		string color = value.Trim();
		if (!color.StartsWith('#')) {
			color = "#" + color;
		}
		// For example, " 0a1b2c" is trimmed, gains a "#" and returns "#0A1B2C". "#FFF" or any
		// non-hex character returns null.
		if (color.Length is not (7 or 9) || color.Skip(1).Any(character => !Uri.IsHexDigit(character))) {
			return null;
		}
		return color.ToUpperInvariant();
	}

	private static ThreeMfColorIntent Empty()
		=> new(Array.Empty<string>(), new Dictionary<int, int>());

	/// <summary>
	/// Zip entry names may use backslashes or a leading slash; this makes them comparable to the
	/// forward-slash paths used above.
	/// </summary>
	private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');

	internal static JsonElement? FindFilamentColors(JsonElement element) {
		if (element.ValueKind == JsonValueKind.Object) {
			foreach (JsonProperty property in element.EnumerateObject()) {
				// Underscores and case are ignored, so both filament_colour and FilamentColors
				// match.
				string name = property.Name.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
				if (name is "filamentcolour" or "filamentcolor" or "filamentcolours" or "filamentcolors") {
					return property.Value;
				}
				if (FindFilamentColors(property.Value) is { } nested) {
					return nested;
				}
			}
		}
		else if (element.ValueKind == JsonValueKind.Array) {
			foreach (JsonElement item in element.EnumerateArray()) {
				if (FindFilamentColors(item) is { } nested) {
					return nested;
				}
			}
		}
		return null;
	}

	internal static void CollectColors(JsonElement element, List<string?> colors) {
		if (element.ValueKind == JsonValueKind.Array) {
			foreach (JsonElement item in element.EnumerateArray()) {
				CollectColors(item, colors);
			}
			return;
		}
		// Nested arrays are flattened in order. Every non-string leaf, such as a number, object or
		// null, still takes a slot as an unreadable color.
		colors.Add(NormalizeColor(element.ValueKind == JsonValueKind.String ? element.GetString() : null));
	}
}
