using System.Text.Json;

namespace ModelLibrary.Printing.Jobs;

/// <summary>
/// Persists the print queue as indented JSON beside the printer profiles.
/// </summary>
public sealed class PrintQueueStore {
	private readonly string _filePath;

	public PrintQueueStore(string? filePath = null) {
		_filePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", "print-queue.json");
	}

	public async Task<IReadOnlyList<PrintQueueJob>> LoadAsync(CancellationToken cancellationToken = default) {
		if (!File.Exists(_filePath)) {
			return Array.Empty<PrintQueueJob>();
		}
		try {
			await using FileStream stream = File.OpenRead(_filePath);
			return await JsonSerializer.DeserializeAsync<List<PrintQueueJob>>(stream, Options, cancellationToken).ConfigureAwait(false) ?? new List<PrintQueueJob>();
		}
		catch (Exception exception) when (exception is JsonException or IOException) {
			// As with the profiles, an unreadable queue counts as empty and the next save replaces it.
			return Array.Empty<PrintQueueJob>();
		}
	}

	public async Task SaveAsync(IEnumerable<PrintQueueJob> jobs, CancellationToken cancellationToken = default) {
		Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
		string temporaryPath = _filePath + ".tmp";
		await using (FileStream stream = File.Create(temporaryPath)) {
			await JsonSerializer.SerializeAsync(stream, jobs.ToArray(), Options, cancellationToken).ConfigureAwait(false);
		}
		File.Move(temporaryPath, _filePath, true);
	}

	private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
