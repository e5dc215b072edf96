/*
 * Lists library status kinds: no folders, checking, up to date, or offline.
 */
namespace ModelLibrary.App.ViewModels;

public enum LibraryStatusKind
{
    NoFolders,
    Checking,
    UpToDate,
    Offline
}
