using System.Collections.Generic;
using ModelLibrary.Core.Models;

namespace ModelLibrary.Indexing.Library;

/// <summary>Outcome of <c>LibraryFolderService.AddFolderAsync</c>.</summary>
/// <param name="Folder">The newly created registry row, or <c>null</c> when <see cref="Error"/> is set.</param>
/// <param name="ReplacedFolders">Pre-existing top-level folders that were absorbed into a new broader
/// root and removed as top-level entries.</param>
/// <param name="Error">Why the add was rejected (e.g. folder not found, drive root), or <c>null</c>
/// on success.</param>
public sealed record LibraryFolderAddResult(
    LibraryFolder? Folder,
    IReadOnlyList<string> ReplacedFolders,
    string? Error)
{
    /// <summary>A rejected add: no folder row, nothing absorbed, the reason carried in
    /// <see cref="Error"/>.</summary>
    public static LibraryFolderAddResult Rejected(string error) => new(null, [], error);
}

/// <summary>Outcome of <c>LibraryFolderService.RescanAsync</c>, the full-library reconciliation
/// backing the "Re-scan library" action.</summary>
/// <param name="AddedOrChanged">Indexed assets that are new or changed since last scan.</param>
/// <param name="RemovedPaths">Paths that left the library.</param>
/// <param name="ScannedFolders">Roots with an existing folder that participated in the reconcile.</param>
/// <param name="OfflineFolders">Roots whose folder is missing or offline.</param>
/// <param name="WasCancelled">True when the reconcile was cancelled before completing.</param>
public sealed record LibraryRescanResult(
    IReadOnlyList<ModelItem> AddedOrChanged,
    IReadOnlyList<string> RemovedPaths,
    IReadOnlyList<LibraryFolder> ScannedFolders,
    IReadOnlyList<LibraryFolder> OfflineFolders,
    bool WasCancelled);
