/*
 * Lists file-type filter kinds: all files, a group, or a custom filter.
 */
namespace ModelLibrary.App.Services;

public enum FileTypeFilterKind
{
    AllFiles,
    Group,
    Custom,
}
