namespace ModelLibrary.Core.Models;

/// <summary>
/// A folder that contains models we import into our library.
/// </summary>
public sealed record LibraryFolder(string Path, DateTime AddedUtc)
{
    /// <summary>
    /// Null until the folder has been scanned once.
    /// </summary>
    public DateTime? LastScannedUtc { get; init; }

    public int ItemCount { get; init; }

    /// <summary>
    /// Assumed reachable until a check sets it otherwise.
    /// </summary>
    public bool IsOnline { get; init; } = true;
}
