using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModelLibrary.Indexing.Library;

/// <summary>Pure path arithmetic backing the library folder registry.</summary>
/// <remarks>
/// Transport-agnostic: this is the pure path math behind adding and removing top-level library
/// folders (<see cref="LibraryFolder"/>). No UI, IPC, or EF Core here, so it stays deterministically
/// testable in isolation.
/// </remarks>
public static class LibraryFolderPaths
{
    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>Normalizes a user-supplied folder path: trims whitespace, expands relative and
    /// <c>.</c>/<c>..</c> segments against the current directory, and removes any trailing
    /// separator -- except on a drive root, which keeps its own separator (<c>C:\</c> stays as is).</summary>
    public static string Normalize(string path)
    {
        string full = Path.GetFullPath(path.Trim());
        string root = Path.GetPathRoot(full) ?? string.Empty;
        // A drive root such as C:\ is no longer than its root, so it keeps its separator; anything
        // longer loses every trailing separator.
        return full.Length <= root.Length ? full : full.TrimEnd(Separators);
    }

    /// <summary>True when <paramref name="folder"/> is a top-level folder that contains
    /// <paramref name="path"/> (or equals it). Bare prefix matching is deliberately not used:
    /// <c>C:\Lib</c> must not be considered covered by a <c>C:\Library</c> folder.</summary>
    public static bool Covers(string folder, string path)
    {
        // Comparison is case-insensitive, so both arguments are expected to be normalized the same
        // way before calling.
        if (path.Equals(folder, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending a separator makes C:\Lib match C:\Lib\a but not C:\Library; a folder already
        // ending in one, like a drive root, is used as is.
        string prefix = folder.EndsWith(Path.DirectorySeparatorChar) || folder.EndsWith(Path.AltDirectorySeparatorChar)
            ? folder
            : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the first entry of <paramref name="folders"/> that <see cref="Covers"/>
    /// <paramref name="path"/>, or <c>null</c> when none does.</summary>
    public static string? FindCoveringFolder(IEnumerable<string> folders, string path)
        => folders.FirstOrDefault(folder => Covers(folder, path));

    /// <summary>True for a drive or volume root (<c>C:\</c>) or a folder directly beneath one
    /// (<c>C:\Models</c>), which is rejected as a library folder as too broad.</summary>
    public static bool IsBroadFolder(string folderPath)
    {
        string full = Path.GetFullPath(folderPath);
        string? root = Path.GetPathRoot(full);
        // No root means a path this check cannot classify, which is reported as not broad.
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        string relative = Path.GetRelativePath(root, full).TrimEnd(Separators);
        // Either the root itself (relative is ".") or a single segment with no separator, so
        // C:\Models is broad but C:\Models\Cars is not.
        return relative == "." || relative.IndexOfAny(Separators) < 0;
    }
}
