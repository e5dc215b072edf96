using System.Collections.Generic;
using System.Linq;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;

namespace ModelLibrary.Indexing.Library;

/// <summary>
/// Owns the library folder list and the incremental scan: one directory walk compares each file to its indexed path,
/// size, and write time, and only new or changed files are read. Paths gone from disk are collected in the same pass.
/// Ignored paths are skipped by the scan, revalidation reads every file again, and adding a folder
/// replaces the listed folders nested below it. Scanning happens off the main thread.
/// </summary>
public sealed class LibraryFolderService
{
	private readonly IModelRepository _repository;
	private readonly ModelFileScanner _scanner;

	public LibraryFolderService(IModelRepository repository, ModelFileScanner? scanner = null)
	{
		_repository = repository;
		_scanner = scanner ?? new();
	}

	/// <summary>Gets the saved folders in path order with their current online state.</summary>
	public async Task<IReadOnlyList<LibraryFolder>> GetFoldersAsync(CancellationToken cancellationToken = default)
	{
		IReadOnlyList<LibraryFolder> folders = await _repository.GetLibraryFoldersAsync(cancellationToken);
		// Directory.Exists can block on slow or disconnected drives, so the online checks run off
		// the calling thread.
		return await Task.Run(() => folders
			.OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase)
			.Select(folder => folder with { IsOnline = Directory.Exists(folder.Path) }).ToArray(), cancellationToken);
	}

	/// <summary>Adds a folder when nothing covering it is listed, removes any narrower listed folders, and does no disk scan.</summary>
	public async Task<LibraryFolderAddResult> AddFolderAsync(string folderPath, CancellationToken cancellationToken = default)
	{
		string path = LibraryFolderPaths.Normalize(folderPath);
		if (!Directory.Exists(path))
		{
			return LibraryFolderAddResult.Rejected($"{path} could not be found.");
		}

		IReadOnlyList<LibraryFolder> listed = await _repository.GetLibraryFoldersAsync(cancellationToken);
		// An exact match counts as covering too, so duplicates are rejected with the "already in
		// the library" message.
		string? covering = LibraryFolderPaths.FindCoveringFolder(listed.Select(folder => folder.Path), path);
		if (covering is not null)
		{
			return LibraryFolderAddResult.Rejected(covering.Equals(path, StringComparison.OrdinalIgnoreCase)
				? $"{path} is already in the library."
				: $"{path} is already in the library as part of {covering}.");
		}

		// Listed folders nested under the new path are collected before saving. They are removed
		// afterwards, so coverage is never lost between the two writes.
		string[] children = listed.Where(folder => LibraryFolderPaths.Covers(path, folder.Path)).Select(folder => folder.Path).ToArray();
		LibraryFolder added = new(path, DateTime.UtcNow);
		await _repository.SaveLibraryFolderAsync(added, cancellationToken);

		foreach (string child in children)
		{
			await _repository.RemoveLibraryFolderAsync(child, cancellationToken);
		}

		return new LibraryFolderAddResult(added, children, null);
	}

	/// <summary>Removes only the listed folder and prunes the indexed rows no longer inside any listed folder.</summary>
	public async Task<IReadOnlyList<string>> RemoveFolderAsync(
		string folderPath,
		IEnumerable<string>? loadedPaths = null,
		CancellationToken cancellationToken = default)
	{
		string path = LibraryFolderPaths.Normalize(folderPath);
		IReadOnlyList<LibraryFolder> folders = await _repository.GetLibraryFoldersAsync(cancellationToken);
		LibraryFolder? listed = folders.FirstOrDefault(folder => folder.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
		if (listed is null)
		{
			return [];
		}

		// Reference comparison removes exactly the matched entry, even if another entry differs
		// only by case.
		string[] remaining = folders.Where(folder => !ReferenceEquals(folder, listed)).Select(folder => folder.Path).ToArray();
		IEnumerable<string> indexedPaths = (await _repository.GetAllAsync(cancellationToken)).Select(model => model.FilePath);

		// Caller-loaded paths are included so in-memory items under the folder are reported
		// removed even when they have no index row. A path also under another listed folder is
		// kept.
		string[] removed = indexedPaths.Concat(loadedPaths ?? [])
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(itemPath => LibraryFolderPaths.Covers(listed.Path, itemPath) && LibraryFolderPaths.FindCoveringFolder(remaining, itemPath) is null)
			.ToArray();

		// The folder is removed before its entries. If the delete fails, the remaining rows lie
		// outside every listed folder and ApplyAsync ignores them.
		await _repository.RemoveLibraryFolderAsync(listed.Path, cancellationToken);
		await _repository.DeleteIndexEntriesAsync(removed, cancellationToken);
		return removed;
	}

	/// <summary>Walks the folders, keeps unchanged indexed files, and saves the changes through <see cref="ApplyAsync"/>.</summary>
	public async Task<LibraryRescanResult> RescanAsync(
		IEnumerable<string>? folderPaths = null,
		IProgress<ScanProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		LibraryRescanResult scanned = await ScanAsync(folderPaths, null, progress, cancellationToken);
		return await ApplyAsync(scanned);
	}

	/// <summary>Walks the folders and returns changes, ignored paths, and removals without saving anything.</summary>
	public async Task<LibraryRescanResult> ScanAsync(
		IEnumerable<string>? folderPaths,
		IEnumerable<ModelItem>? loadedModels,
		IProgress<ScanProgress>? progress,
		CancellationToken cancellationToken,
		bool revalidate = false)
	{
		IReadOnlyList<LibraryFolder> folders = await _repository.GetLibraryFoldersAsync(cancellationToken);
		if (folderPaths is not null)
		{
			// Requested paths that are not listed folders are silently dropped. This method never
			// scans an unlisted folder.
			HashSet<string> requested = folderPaths.Select(LibraryFolderPaths.Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
			folders = folders.Where(folder => requested.Contains(folder.Path)).ToArray();
		}

		(Dictionary<string, ModelItem> indexed, HashSet<string>? loaded) = await LoadIndexedAsync(loadedModels, cancellationToken);
		IReadOnlySet<string> ignored = await _repository.GetIgnoredPathsAsync(cancellationToken);

		// Scanning runs off the main thread; the indexed snapshot, loaded set, and ignored set are read-only there.
		return await Task.Run(() => Scan(folders, indexed, loaded, ignored, progress, revalidate, cancellationToken),
			CancellationToken.None);
	}

	/// <summary>Checks the models at exact file or folder paths inside the listed folders; saves nothing.</summary>
	public async Task<LibraryRescanResult> ScanPathsAsync(
		IEnumerable<string> paths,
		IEnumerable<ModelItem>? loadedModels,
		CancellationToken cancellationToken = default)
	{
		string[] folders = (await _repository.GetLibraryFoldersAsync(cancellationToken)).Select(folder => folder.Path).ToArray();
		(Dictionary<string, ModelItem> indexed, HashSet<string>? loaded) = await LoadIndexedAsync(loadedModels, cancellationToken);
		IReadOnlySet<string> ignored = await _repository.GetIgnoredPathsAsync(cancellationToken);
		string[] requested = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		return await Task.Run(() =>
		{
			List<ModelItem> checkedItems = [];
			HashSet<string> missing = new(StringComparer.OrdinalIgnoreCase);
			foreach (string path in requested)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}

				string? covering = LibraryFolderPaths.FindCoveringFolder(folders, path);
				if (covering is null)
				{
					continue;
				}

				if (Directory.Exists(path))
				{
					// The requested path is walked instead of the whole library folder. Ignored
					// files are dropped after the scan.
					foreach (ModelItem model in _scanner.Scan([path], null, cancellationToken, false, true, info => IsUnchanged(indexed, info)))
					{
						if (!ignored.Contains(model.FilePath))
						{
							Collect(model, indexed, loaded, checkedItems);
						}
					}
				}
				else if (File.Exists(path))
				{
					if (_scanner.IsEnabledFile(path) && !ignored.Contains(path) && _scanner.TryCreateItem(path, info => IsUnchanged(indexed, info)) is { } refreshed)
					{
						Collect(refreshed, indexed, loaded, checkedItems);
					}
				}
				else if (Directory.Exists(covering))
				{
					// Only when the covering library folder is online is a vanished path treated
					// as deleted. Otherwise an offline drive would look like mass deletion.
					missing.UnionWith(indexed.Keys.Where(indexedPath => LibraryFolderPaths.Covers(path, indexedPath) && !File.Exists(indexedPath)));
				}
			}

			// A path found again by another requested entry is not reported missing.
			missing.ExceptWith(checkedItems.Select(model => model.FilePath));
			return new LibraryRescanResult(checkedItems, missing.ToArray(), [], [], cancellationToken.IsCancellationRequested);
		}, CancellationToken.None);
	}

	private async Task<(Dictionary<string, ModelItem> Indexed, HashSet<string>? Loaded)> LoadIndexedAsync(
		IEnumerable<ModelItem>? loadedModels, CancellationToken cancellationToken)
	{
		Dictionary<string, ModelItem> indexed = new(StringComparer.OrdinalIgnoreCase);
		foreach (ModelItem model in await _repository.GetAllAsync(cancellationToken))
		{
			indexed[model.FilePath] = model;
		}

		HashSet<string>? loaded = null;
		if (loadedModels is not null)
		{
			loaded = new(StringComparer.OrdinalIgnoreCase);
			foreach (ModelItem model in loadedModels)
			{
				// Loaded models override repository rows for the same path (case-insensitive), so
				// comparisons use the caller's in-memory state.
				indexed[model.FilePath] = model;
				loaded.Add(model.FilePath);
			}
		}

		return (indexed, loaded);
	}

	private static bool IsUnchanged(IReadOnlyDictionary<string, ModelItem> indexed, FileInfo info)
	{
		// Size and write time must both match exactly. A file touched without a size change is
		// still read again.
		return indexed.TryGetValue(info.FullName, out ModelItem? existing)
			&& existing.FileSizeBytes == info.Length && existing.ModifiedUtc == info.LastWriteTimeUtc;
	}

	/// <summary>Collects a scanned item and reports whether it is new. With <paramref name="revalidate"/> an indexed row
	/// is stored with the rescanned content even when that content is unchanged.</summary>
	private static bool Collect(
		ModelItem scanned,
		IReadOnlyDictionary<string, ModelItem> indexed,
		IReadOnlySet<string>? loaded,
		List<ModelItem> addedOrChanged,
		bool revalidate = false)
	{
		// An unknown path counts as new. The caller adds it to the folder count, because the
		// folder's indexed keys do not include it.
		if (!indexed.TryGetValue(scanned.FilePath, out ModelItem? existing))
		{
			addedOrChanged.Add(scanned);
			return true;
		}

		// The rescanned content is merged onto the existing row, so the fields that come from the
		// indexed row are kept.
		if (revalidate || !existing.HasSameContentAs(scanned))
		{
			addedOrChanged.Add(existing.WithRescannedContent(scanned));
		}
		else if (loaded is not null && !loaded.Contains(scanned.FilePath))
		{
			addedOrChanged.Add(existing);
		}

		return false;
	}

	private LibraryRescanResult Scan(
		IReadOnlyList<LibraryFolder> folders,
		IReadOnlyDictionary<string, ModelItem> indexed,
		IReadOnlySet<string>? loaded,
		IReadOnlySet<string> ignored,
		IProgress<ScanProgress>? progress,
		bool revalidate,
		CancellationToken cancellationToken)
	{
		List<ModelItem> addedOrChanged = [];
		HashSet<string> removed = new(StringComparer.OrdinalIgnoreCase);
		List<LibraryFolder> scannedFolders = [];
		List<LibraryFolder> offlineFolders = [];

		foreach (LibraryFolder folder in folders)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				break;
			}

			if (!Directory.Exists(folder.Path))
			{
				offlineFolders.Add(folder with { IsOnline = false });
				continue;
			}

			IReadOnlyList<ModelItem> scanned = _scanner.Scan(
				[folder.Path], progress, cancellationToken, false, true,
				revalidate ? null : (FileInfo info) => IsUnchanged(indexed, info));
			HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
			List<string> newOrChanged = [];

			foreach (ModelItem model in scanned)
			{
				if (ignored.Contains(model.FilePath))
				{
					continue;
				}

				seen.Add(model.FilePath);
				if (Collect(model, indexed, loaded, addedOrChanged, revalidate))
				{
					newOrChanged.Add(model.FilePath);
				}
			}

			// A cancelled walk has seen only part of the folder, so computing removals here would
			// mark unvisited files as deleted.
			if (cancellationToken.IsCancellationRequested)
			{
				break;
			}

			// The folder can drop offline during the walk. Without this second check every indexed
			// path under it would fail File.Exists and be marked removed.
			if (!Directory.Exists(folder.Path))
			{
				offlineFolders.Add(folder with { IsOnline = false });
				continue;
			}

			// Anything indexed under the folder that was not seen and is gone from the disk was deleted or moved out.
			var indexedInFolder = indexed.Keys.Where(path => LibraryFolderPaths.Covers(folder.Path, path)).ToArray();
			// A path that was not yielded but still exists, for example an unchanged file the
			// scanner skipped, is kept. Only paths absent from disk are removed.
			string[] goneFromDisk = indexedInFolder.Where(path => !seen.Contains(path) && !File.Exists(path)).ToArray();
			removed.UnionWith(goneFromDisk);
			// Unseen paths that still exist on disk stay counted; new files are added to the count
			// from newOrChanged. Example: 10 indexed, 2 gone, 3 new gives 8 + 3 = 11, minus any
			// ignored paths.
			int count = indexedInFolder.Except(goneFromDisk, StringComparer.OrdinalIgnoreCase).Concat(newOrChanged)
				.Count(path => !ignored.Contains(path));
			scannedFolders.Add(folder with { LastScannedUtc = DateTime.UtcNow, ItemCount = count, IsOnline = true });
		}

		return new(addedOrChanged, removed.ToArray(), scannedFolders, offlineFolders, cancellationToken.IsCancellationRequested);
	}

	/// <summary>Whether an indexed path still falls inside at least one listed library folder.</summary>
	private static bool IsListedModel(string[] listed, string indexedPath)
	{
		return LibraryFolderPaths.FindCoveringFolder(listed, indexedPath) is not null;
	}

	/// <summary>Writes the parts of a scan result that still belong to listed folders: removed rows, changed rows,
	/// and the refreshed folder counters.</summary>
	public async Task<LibraryRescanResult> ApplyAsync(LibraryRescanResult result, CancellationToken cancellationToken = default)
	{
		IReadOnlyList<LibraryFolder> listedFolders = await _repository.GetLibraryFoldersAsync(cancellationToken);
		string[] listed = listedFolders.Select(folder => folder.Path).ToArray();
		// A folder can be removed between scan and apply. Filtering here keeps rows of removed
		// folders from being written back. Changed items are also dropped when their file type is
		// no longer enabled.
		LibraryRescanResult applied = result with
		{
			AddedOrChanged = result.AddedOrChanged
				.Where(model => IsListedModel(listed, model.FilePath) && _scanner.IsEnabledFile(model.FilePath)).ToArray(),
			RemovedPaths = result.RemovedPaths.Where(path => IsListedModel(listed, path)).ToArray(),
			ScannedFolders = result.ScannedFolders.Where(folder => listed.Contains(folder.Path, StringComparer.OrdinalIgnoreCase)).ToArray()
		};
		// Deletes run before saves, so a path present in both lists ends up saved.
		await _repository.DeleteIndexEntriesAsync(applied.RemovedPaths, cancellationToken);
		await _repository.SaveAllAsync(applied.AddedOrChanged, cancellationToken);
		foreach (LibraryFolder folder in applied.ScannedFolders)
		{
			await _repository.SaveLibraryFolderAsync(folder, cancellationToken);
		}

		return applied;
	}
}
