using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace ModelLibrary.App;

/// <summary>
/// The library jobs the Library manager drives through its host window.
/// </summary>
internal interface ILibraryManagerHost
{
    /// <summary>
    /// Library jobs that a Library manager runs through the window that hosts it.
    /// </summary>
    bool IsLibraryScanRunning { get; }

    event EventHandler? LibraryScanStateChanged;

    /// <summary>
    /// When rebuild is true, the scan is a full rebuild rather than an incremental rescan.
    /// </summary>
    Task RunLibraryRescanAsync(
        IReadOnlyList<string> folderPaths,
        bool rebuild = false);

    void CancelLibraryScan();

    Task ResetLibraryAsync();

    Task AddFilesAsync(
        IReadOnlyList<string> filePaths, System.Windows.Window owner);
}
