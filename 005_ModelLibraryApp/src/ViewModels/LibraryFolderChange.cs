namespace ModelLibrary.App.ViewModels;

/// <summary>Immutable description of how a library folder changed during one check.</summary>
/// <param name="FolderPath">Path of the library folder that was checked.</param>
/// <param name="Added">Files found that are new.</param>
/// <param name="Changed">Files that changed.</param>
/// <param name="Removed">Files that were no longer in the folder.</param>
public sealed record LibraryFolderChange(string FolderPath, int Added, int Changed, int Removed)
{
    /// <summary>Number of items that changed during this check.</summary>
    public int Total => Added + Changed + Removed;
}

/// <summary>Event payload carrying the library folders that changed.</summary>
/// <param name="changes">Snapshot of the folders that changed.</param>
public sealed class LibraryFoldersChangedEventArgs(IReadOnlyList<LibraryFolderChange> changes) : EventArgs
{
    /// <summary>Changed folders.</summary>
    public IReadOnlyList<LibraryFolderChange> Changes { get; } = changes;
}
