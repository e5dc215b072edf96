/*
 * Recognizes video extensions and lists matching files in a folder tree as ModelItem records.
 * IsSupportedFormat takes names with or without a leading dot in any case and is consulted by
 * ModelFileScanner when media is included. Scan walks depth-first with its own stack, skips
 * reparse points and unreadable entries, and returns items in discovery order with no content
 * checks.
 */
using ModelLibrary.Core.Models;

namespace ModelLibrary.Indexing.FileScanner;

/// <summary>
/// Catalogues video files found in a scanned root.
/// </summary>
public static class VideoFileScanner
{
    private static readonly HashSet<string> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        "MP4", "M4V", "MOV", "AVI", "MKV", "WEBM", "WMV", "MPG", "MPEG", "3GP"
    };

    public static IReadOnlyCollection<string> SupportedFormats => Formats;

    /// <summary>
    /// ".mp4", "MP4" and "mp4" all match since one leading dot is trimmed and comparison ignores
    /// case; null returns false.
    /// </summary>
    public static bool IsSupportedFormat(string? format) =>
        format is not null && Formats.Contains(format.TrimStart('.'));

    public static IReadOnlyList<ModelItem> Scan(string root)
    {
        var items = new List<ModelItem>();
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            try
            {
                foreach (var file in Directory.GetFiles(directory))
                {
                    var extension = Path.GetExtension(file);
                    if (!IsSupportedFormat(extension)) continue;
                    try
                    {
                        var info = new FileInfo(file);
                        // Name drops the extension and Format is it upper-cased, so clip.Mov gives
                        // Name "clip" and Format "MOV".
                        items.Add(new ModelItem
                        {
                            Name = Path.GetFileNameWithoutExtension(file),
                            FilePath = info.FullName,
                            Format = extension.TrimStart('.').ToUpperInvariant(),
                            FileSizeBytes = info.Length,
                            ModifiedUtc = info.LastWriteTimeUtc
                        });
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }

                // Subdirectories are pushed only after every file of the current directory is
                // handled; an error from either listing skips the directory and everything below
                // it.
                foreach (var subDirectory in Directory.GetDirectories(directory))
                {
                    try { if ((File.GetAttributes(subDirectory) & FileAttributes.ReparsePoint) == 0) pending.Push(subDirectory); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return items;
    }
}
