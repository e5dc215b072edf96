/*
 * Lists folder filter node kinds: library folders, subfolders, individual files and folders.
 */
namespace ModelLibrary.App.ViewModels;

public enum FolderFilterNodeKind
{
    LibraryFolder,
    Subfolder,
    IndividualFiles,
    IndividualFolder,
}
