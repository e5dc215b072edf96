/*
 * Reads and writes the whole list of printer profiles as one JSON file, by default inside a
 * ModelLibrary folder under local application data. A missing, malformed or unreadable file loads
 * as no profiles, so callers cannot tell those cases apart from an empty store. Saving writes a
 * sibling .tmp file and then moves it over the target, replacing any existing file.
 */
using System.Text.Json;

namespace ModelLibrary.Printing.Profiles;

/// <summary>
/// Persists printer profiles as indented JSON in the local application data folder.
/// </summary>
public sealed class PrinterProfileStore {
	private readonly string _filePath;

	public PrinterProfileStore(string? filePath = null) {
		_filePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", "printer-profiles.json");
	}

	public async Task<IReadOnlyList<PrinterProfile>> LoadAsync(CancellationToken cancellationToken = default) {
		if (!File.Exists(_filePath)) {
			return Array.Empty<PrinterProfile>();
		}
		try {
			await using FileStream stream = File.OpenRead(_filePath);
			// A JSON null literal at the root deserializes to null, which becomes an empty list
			// here.
			List<PrinterProfile> profiles = await JsonSerializer.DeserializeAsync<List<PrinterProfile>>(stream, Options, cancellationToken).ConfigureAwait(false) ?? new List<PrinterProfile>();
			foreach (PrinterProfile profile in profiles) {
				profile.FilamentSpools ??= new List<FilamentSpoolProfile>();
				profile.ToolAssignments ??= new List<ToolSlotAssignment>();
			}
			return profiles;
		}
		catch (Exception exception) when (exception is JsonException or IOException) {
			return Array.Empty<PrinterProfile>();
		}
	}

	public async Task SaveAsync(IEnumerable<PrinterProfile> profiles, CancellationToken cancellationToken = default) {
		Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
		string temporaryPath = _filePath + ".tmp";
		// The block closes the stream before the move, so the temporary file is fully written and
		// no longer open when it replaces the target.
		await using (FileStream stream = File.Create(temporaryPath)) {
			await JsonSerializer.SerializeAsync(stream, profiles.ToArray(), Options, cancellationToken).ConfigureAwait(false);
		}
		File.Move(temporaryPath, _filePath, true);
	}

	private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
