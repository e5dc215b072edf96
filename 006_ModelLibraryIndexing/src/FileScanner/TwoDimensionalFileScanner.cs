/*
 * Recognizes 2D artwork extensions and lists matching files in a folder tree as ModelItem records.
 * IsSupportedFormat accepts names with or without a leading dot in any case, and ModelFileScanner
 * calls it when media is included. Scan walks depth-first with its own stack, skips reparse
 * points, and returns items in discovery order without looking at file content.
 */
using ModelLibrary.Core.Models;

namespace ModelLibrary.Indexing.FileScanner;

/// <summary>
/// Catalogues 2D vector/raster artwork found in a scanned root.
/// </summary>
public static class TwoDimensionalFileScanner
{
    private static readonly HashSet<string> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        "PDF", "JPG", "JPEG", "GIF", "PNG", "WEBP", "BMP", "SVG"
    };

    public static IReadOnlyCollection<string> SupportedFormats => Formats;

    /// <summary>
    /// "png", ".PNG" and "PNG" all match because one leading dot is trimmed and the set ignores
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
                        // A file that vanishes or is denied between listing and FileInfo.Length is
                        // skipped without affecting the rest of the directory.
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

                // Listing subdirectories shares the outer try with GetFiles, so a directory whose
                // files cannot be listed also contributes none of its subdirectories.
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
