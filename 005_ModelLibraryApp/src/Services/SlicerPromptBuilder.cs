/*
 * Builds a plain-text prompt asking an AI chat for slicer settings for one model. Build writes an
 * introduction and a printer line when a profile is given. It then adds the setup fields with
 * fallbacks, the model details from PromptProperties, and six numbered requests, where item 5
 * gains finish-specific advice. PromptProperties adds size, format and triangle count from the
 * ModelItem only when the supplied property list has no matching entry, then appends the remaining
 * properties. Text values go through OrDefault, which trims them and substitutes a fallback for
 * blanks.
 */
using System.Globalization;
using System.Text;
using ModelLibrary.Core.Models;
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.App.Services;

/// <summary>
/// Builds the copy-paste prompt sent to an AI chat to get slicer settings, using the model's
/// measured details and its print setup so the advice is specific rather than generic.
/// </summary>
internal static class SlicerPromptBuilder
{
	/// <summary>
	/// Property names dropped from the prompt, matched case-insensitively.
	/// </summary>
	private static readonly HashSet<string> ExcludedProperties = new(StringComparer.OrdinalIgnoreCase)
	{
		"File Path", "Thumbnail / preview"
	};

	/// <summary>
	/// Keyed case-insensitively by finish name. Any finish without an entry, including the
	/// "Standard" default, gets the generic item 5.
	/// </summary>
	private static readonly Dictionary<string, string> FinishAdvice = new(StringComparer.OrdinalIgnoreCase)
	{
		["Matte"] = "Matte filament is often more brittle and can need different temperatures or cooling.",
		["Silk"] = "Silk filament usually needs slower outer walls, slightly higher temperatures and careful cooling for shine and layer adhesion.",
		["Glow"] = "Glow-in-the-dark filament is abrasive, so say whether a hardened nozzle is needed, and how walls and infill affect the glow.",
		["Translucent"] = "Translucent filament shows walls and infill through the part, so recommend wall count, infill pattern and density for the clearest look."
	};

	public static string Build(ModelPrintSetup setup, PrinterProfile? printer, ModelItem model, IReadOnlyList<ModelProperty> properties, int otherModelCount = 0)
	{
		// Falls back to the model's own name when the setup has no model name.
		var modelName = OrDefault(setup.ModelName, model.Name);
		// Inside sentences a missing slicer reads "my slicer", while the "Slicer:" line further
		// down says "not specified".
		var slicer = OrDefault(setup.Slicer, "my slicer");
		var builder = new StringBuilder();
		builder.AppendLine($"I'm about to 3D print a model and want help setting up {slicer} correctly.");
		builder.AppendLine("I've attached a picture of the model as it looks in my model viewer.");
		// The extra sentence appears only when other models were sent along, and it names this
		// model so the advice targets it.
		if (otherModelCount > 0)
		{
			builder.AppendLine($"The picture may also show {otherModelCount} other model(s) I sent to the slicer at the same time; these settings are for \"{modelName}\".");
		}

		builder.AppendLine();
		if (printer is not null)
		{
			// Invariant culture keeps a "." decimal point, so a 0.4 mm nozzle prints "0.4" on any
			// system locale.
			builder.AppendLine(string.Create(CultureInfo.InvariantCulture,
				$"Printer: {OrDefault(printer.Name, "not specified")} - {printer.BedWidthMm:0.#} x {printer.BedDepthMm:0.#} x {printer.BuildHeightMm:0.#} mm build volume, " +
				$"{printer.NozzleDiameterMm:0.##} mm nozzle, {printer.ToolCount} toolhead(s)"));
		}

		builder.AppendLine($"Slicer: {OrDefault(setup.Slicer, "not specified")}");
		builder.AppendLine($"Filament brand: {OrDefault(setup.FilamentBrand, "not specified")}");
		builder.AppendLine($"Material: {OrDefault(setup.Material, "not specified")}");
		builder.AppendLine($"Finish: {OrDefault(setup.Finish, "Standard")}");
		builder.AppendLine($"Color: {OrDefault(setup.Color, "not specified")}");
		builder.AppendLine();
		builder.AppendLine($"Model: {modelName}");
		foreach (var property in PromptProperties(model, properties))
		{
			builder.AppendLine($"- {property.Name}: {property.Value}");
		}

		builder.AppendLine();
		builder.AppendLine($"Please give me step-by-step {slicer} settings, using that slicer's own menu and setting names:");
		builder.AppendLine("1. Which printer, filament and process profiles to pick");
		builder.AppendLine("2. Nozzle and bed temperatures for this exact filament");
		builder.AppendLine("3. Layer height, walls, top/bottom layers, infill pattern and density");
		builder.AppendLine("4. Best orientation on the plate, supports and bed adhesion, based on the picture and size");
		// The lookup is case-insensitive, so "silk" finds the "Silk" advice, but the prompt echoes
		// the user's own spelling.
		var finish = OrDefault(setup.Finish, "Standard");
		builder.AppendLine(FinishAdvice.TryGetValue(finish, out var advice)
			? "5. Speed and cooling changes for a " + finish + " finish. " + advice
			: "5. Speed and cooling settings");
		builder.AppendLine($"6. Anything in the model details above that could cause a failed print, and how to fix it in {slicer}");
		builder.Append("Keep it concise and practical.");
		return builder.ToString();
	}

	/// <summary>
	/// Computed entries come first (size, format, triangle count), followed by the supplied
	/// properties in their original order.
	/// </summary>
	public static IReadOnlyList<ModelProperty> PromptProperties(ModelItem model, IReadOnlyList<ModelProperty> properties)
	{
		// Matches a property name case-insensitively against the supplied list.
		bool Has(string name) => properties.Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

		var result = new List<ModelProperty>();
		// The size line needs all three dimensions. Width 20, depth 15.5 and height 5 give "20 x
		// 15.5 x 5 mm".
		if (!Has("Width / X") && model is { WidthMm: { } width, DepthMm: { } depth, HeightMm: { } height })
		{
			result.Add(new ModelProperty("Size (W x D x H)", $"{width.ToString("0.#", CultureInfo.InvariantCulture)} x {depth.ToString("0.#", CultureInfo.InvariantCulture)} x {height.ToString("0.#", CultureInfo.InvariantCulture)} mm"));
		}

		if (!Has("Format") && !string.IsNullOrWhiteSpace(model.Format))
		{
			result.Add(new ModelProperty("Format", model.Format));
		}

		// Skipped when either a triangle count or a mesh geometry property is already present.
		// 12345 triangles prints "12,345".
		if (!Has("Triangle Count") && !Has("Mesh geometry") && model.TriangleCount is { } triangles)
		{
			result.Add(new ModelProperty("Triangle Count", triangles.ToString("N0", CultureInfo.InvariantCulture)));
		}

		// Blank values and the "—" placeholder value are filtered out along with the excluded
		// names.
		result.AddRange(properties.Where(property => !ExcludedProperties.Contains(property.Name) && !string.IsNullOrWhiteSpace(property.Value) && property.Value != "—"));
		return result;
	}

	/// <summary>
	/// Values are trimmed, and null or whitespace falls back.
	/// </summary>
	private static string OrDefault(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
