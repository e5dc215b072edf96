namespace ModelLibrary.Indexing.Library;

/// <summary>
/// A folder a new library could be created over, with how many of the candidate files it holds.
/// </summary>
public sealed record LibraryFolderSuggestion(string Path, int ItemCount);

/// <summary>
/// Turns a set of candidate model files into the folders a library could be created over.
/// </summary>
public static class LibraryFolderSuggestions
{
    /// <summary>
    /// Suggests the smallest folders covering <paramref name="filePaths"/>, one for each cluster of
    /// directories shallow enough to stand on their own.
    /// </summary>
    /// <param name="tooBroad">
    /// Folders never to suggest even as a common ancestor - the drive root, the user's profile and
    /// the like - so one stray file above everything else cannot collapse the whole set into a
    /// library of the entire drive.
    /// </param>
    /// <remarks>
    /// A suggestion always covers every candidate file, so it may be an ancestor of the folders the
    /// files actually live in when those differ too much; creating a library over it indexes only
    /// those files.
    /// </remarks>
    public static IReadOnlyList<LibraryFolderSuggestion> Suggest(
        IEnumerable<string> filePaths,
        IEnumerable<string>? tooBroad = null)
    {
        // Paths differing only in case count as one file, so each is counted once in every
        // suggestion that covers it.
        var files = filePaths.Select(LibraryFolderPaths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var avoid = (tooBroad ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path)).Select(LibraryFolderPaths.Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file with no directory, such as a bare root, yields null and is dropped here rather
        // than forming a group.
        var directories = files.Select(Path.GetDirectoryName).OfType<string>()
            .Select(LibraryFolderPaths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        var folders = new List<string>();
        // Directories on different drives share no common folder, so each root is split on its
        // own; CommonFolder would never stop climbing across roots.
        foreach (var group in directories.GroupBy(directory => Path.GetPathRoot(directory) ?? string.Empty,
                     StringComparer.OrdinalIgnoreCase))
        {
            Split([.. group], avoid, folders);
        }

        // Counts are taken against the files, not the directories, so a suggestion raised to an
        // ancestor still reports every file beneath it.
        return folders.Select(folder => new LibraryFolderSuggestion(folder, files.Count(file =>
                LibraryFolderPaths.Covers(folder, file))))
            .OrderBy(suggestion => suggestion.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Recursively splits the directories holding candidate files until each part has a shared folder
    /// shallow enough to stand on its own, adding that folder to <paramref name="folders"/>.
    /// </summary>
    private static void Split(
        IReadOnlyList<string> directories,
        IReadOnlySet<string> avoid,
        List<string> folders)
    {
        var common = CommonFolder(directories);

        // An accepted folder ends the recursion, so every directory in this part is covered by
        // exactly one suggestion.
        if (!IsTooBroad(common, avoid))
        {
            folders.Add(common);
            return;
        }

        // The shared folder is rejected, so recurse on the children below it - every directory that
        // lies beneath it - and let each sibling group contribute its own, deeper suggestion.
        var below = directories.Where(directory =>
                !directory.Equals(common, StringComparison.OrdinalIgnoreCase))
            .GroupBy(directory => ChildBelow(common, directory), StringComparer.OrdinalIgnoreCase);

        foreach (var group in below)
        {
            // Each sibling group is strictly deeper than the rejected folder, so the recursion
            // ends at the latest when a group's common folder is a single directory.
            Split([.. group], avoid, folders);
        }
    }

    /// <summary>
    /// Whether <paramref name="folder"/> is too shallow — or too special — to suggest as its own
    /// library root.
    /// </summary>
    private static bool IsTooBroad(string folder, IReadOnlySet<string> avoid) =>
        avoid.Contains(folder) || Path.GetPathRoot(folder)?.Length >= folder.Length;

    /// <summary>
    /// The deepest folder that covers every one of the given directories.
    /// </summary>
    private static string CommonFolder(IReadOnlyList<string> directories)
    {
        var common = directories[0];
        foreach (var directory in directories.Skip(1))
        {
            // Climbing stops at the root, where GetDirectoryName returns null and common stays
            // put; this terminates only because all directories passed in share that root.
            while (!LibraryFolderPaths.Covers(common, directory))
            {
                common = Path.GetDirectoryName(common) ?? common;
            }
        }

        return common;
    }

    /// <summary>
    /// The immediate child of <paramref name="parent"/> that <paramref name="directory"/> lies within.
    /// </summary>
    private static string ChildBelow(string parent, string directory)
    {
        var relative = Path.GetRelativePath(parent, directory);
        // With "C:\a" and "C:\a\b\c" the relative path is "b\c", so the child is "C:\a\b".
        var segment = relative.Split(Separators, 2)[0];
        return Path.Combine(parent, segment);
    }

    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];
}
