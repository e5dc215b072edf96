/*
 * Walks one or more folder trees, keeps files whose extensions are supported 3D model or
 * embroidery formats (and, on request, 2D art and video), checks each model file's content with a
 * cheap format probe, and returns ModelItem records sorted by name. Scan drives the walk through
 * EnumerateFilesSafe, which yields paths lazily and skips directories that raise access or I/O
 * errors. Each candidate goes to TryCreateItem, which applies the enabled-extension filter, the
 * optional already-indexed callback and IsValidModelFile. Progress goes out in throttled batches
 * as ScanProgress records. The enabled-extension set is read through a volatile field, so it can
 * be replaced while a scan runs.
 */
using System.Diagnostics;
using System.IO.Compression;
using ModelLibrary.Core.Models;
using ModelLibrary.Embroidery;

namespace ModelLibrary.Indexing.FileScanner;

public sealed class ModelFileScanner
{
    /// <summary>
    /// Extensions with a leading dot, matched case-insensitively; only these get a content probe in
    /// IsValidModelFile, while media extensions are accepted on extension alone.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".stl", ".3mf", ".dst", ".glb", ".obj", ".gltf", ".ply"
    };

    /// <summary>
    /// Matched against every path segment, case-insensitively, so a folder named AppData at any
    /// depth is excluded, not only one at the drive root.
    /// </summary>
    private static readonly HashSet<string> ComputerScanExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "AppData", "Program Files", "Program Files (x86)", "ProgramData", "Recovery", "System Volume Information", "Windows"
    };

    /// <summary>
    /// A report is sent when either the batch reaches ProgressBatchSize or this much time has
    /// passed since the last report, whichever comes first.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
    private const int ProgressBatchSize = 100;
    public static IReadOnlyCollection<string> SupportedFormats => SupportedExtensions;
    /// <summary>
    /// Null means every supported extension is enabled; a non-null set is looked up with normalized
    /// extensions, and an empty set disables everything.
    /// </summary>
    private volatile IReadOnlySet<string>? _enabledExtensions;

    public IReadOnlySet<string>? EnabledExtensions
    {
        get => _enabledExtensions;
        set => _enabledExtensions = value;
    }

    /// <summary>
    /// Single-root overload with no progress receiver, no cancellation and default options.
    /// </summary>
    public IReadOnlyList<ModelItem> Scan(string rootFolder)
        => Scan([rootFolder], null, CancellationToken.None);

    /// <summary>
    /// Media extensions return false here because only the model extension set is consulted before
    /// the content probe.
    /// </summary>
    public bool IsValidModel(string path)
    {
        var extension = Path.GetExtension(path);
        return SupportedExtensions.Contains(extension) && IsValidModelFile(path, extension);
    }

    /// <summary>
    /// Cancellation stops the walk between files or directories and returns the models found so
    /// far, sorted, rather than throwing.
    /// </summary>
    public IReadOnlyList<ModelItem> Scan(
        IEnumerable<string> rootFolders,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken,
        bool excludeApplicationDirectories = false,
        bool includeMedia = false,
        Func<FileInfo, bool>? isAlreadyIndexed = null)
    {
        var results = new List<ModelItem>();
        var filesVisited = 0;
        var batch = new List<ModelItem>(ProgressBatchSize);
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        var currentRoot = string.Empty;
        var currentPath = string.Empty;

        // Closes over batch, lastReport and the counters; e.g. with 40 models batched, a call at
        // 120 ms after the last report returns early, while a call at 260 ms sends all 40 and
        // empties the batch.
        void ReportProgress(string root, string path, bool force = false)
        {
            if (progress is null) return;

            var now = clock.Elapsed;
            if (!force && batch.Count < ProgressBatchSize && now - lastReport < ProgressInterval)
                return;

            lastReport = now;
            // The batch is copied before clearing, since the receiver keeps the NewModels list
            // after this call returns.
            var newModels = batch.Count == 0 ? Array.Empty<ModelItem>() : batch.ToArray();
            batch.Clear();
            progress.Report(new ScanProgress(filesVisited, results.Count, root, path, newModels));
        }

        // Roots that do not exist are dropped, and roots differing only in letter case are visited
        // once.
        foreach (var root in rootFolders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            currentRoot = root;
            foreach (var file in EnumerateFilesSafe(root, cancellationToken, excludeApplicationDirectories))
            {
                filesVisited++;
                currentPath = file;
                // Skipped files still count toward filesVisited and can trigger a time-based
                // report, so the visible count keeps moving through folders with no models.
                if (!IsSupportedFile(file, includeMedia) || !IsEnabledExtension(Path.GetExtension(file)))
                {
                    ReportProgress(root, file);
                    continue;
                }

                // Null covers disabled extensions, files that fail the content probe and files
                // that could not be read; none of these are added to the batch.
                var item = TryCreateItem(file, isAlreadyIndexed);
                if (item is null)
                {
                    continue;
                }

                results.Add(item);
                batch.Add(item);
                ReportProgress(root, file);
            }
        }

        // Forced flush so that models left under the batch size and inside the time window still
        // reach the receiver.
        if (batch.Count > 0)
            ReportProgress(currentRoot, currentPath, force: true);

        // Final order is by Name, case-insensitively, not the order files were visited.
        return [.. results.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so media formats count only when includeMedia is true,
    /// while model formats always count.
    /// </summary>
    public static bool IsSupportedFile(string path, bool includeMedia)
    {
        var extension = Path.GetExtension(path);
        return SupportedExtensions.Contains(extension)
            || includeMedia && (TwoDimensionalFileScanner.IsSupportedFormat(extension) || VideoFileScanner.IsSupportedFormat(extension));
    }

    /// <summary>
    /// Media formats are included, so this answers for any file type the scanner can list, subject
    /// to the enabled set.
    /// </summary>
    public bool IsEnabledFile(string path)
        => IsSupportedFile(path, includeMedia: true) && IsEnabledExtension(Path.GetExtension(path));

    private bool IsEnabledExtension(string extension)
    {
        var enabled = _enabledExtensions;
        // The snapshot in enabled keeps one set for both the null test and the lookup even if the
        // property is reassigned concurrently.
        return enabled is null || enabled.Contains(FileTypeCatalog.NormalizeExtension(extension));
    }

    /// <summary>
    /// Returns null for disabled extensions, failed content probes and the caught I/O, access or
    /// DST errors; other exceptions propagate to the caller.
    /// </summary>
    public ModelItem? TryCreateItem(string file, Func<FileInfo, bool>? isAlreadyIndexed = null)
    {
        var extension = Path.GetExtension(file);
        if (!IsEnabledExtension(extension))
            return null;
        try
        {
            var info = new FileInfo(file);
            // When the callback reports the file as already indexed, the content probe and DST
            // parse are skipped, but size and timestamp are still read from disk.
            var alreadyIndexed = isAlreadyIndexed?.Invoke(info) ?? false;
            if (SupportedExtensions.Contains(extension) && !alreadyIndexed && !IsValidModelFile(file, extension))
                return null;

            // Format is the extension without its dot, upper-cased, so ".Stl" becomes "STL";
            // reading info.Length on a file that has vanished throws an IOException, which ends in
            // null.
            var item = new ModelItem
            {
                Name = Path.GetFileNameWithoutExtension(file),
                FilePath = Path.GetFullPath(file),
                Format = extension.TrimStart('.').ToUpperInvariant(),
                FileSizeBytes = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc
            };

            // DST metadata has only width and height, so height goes into DepthMm and HeightMm is
            // set to zero.
            if (!alreadyIndexed && extension.Equals(".dst", StringComparison.OrdinalIgnoreCase))
            {
                var metadata = DstReader.Read(file);
                item.WidthMm = metadata.WidthMm;
                item.DepthMm = metadata.HeightMm;
                item.HeightMm = 0;
            }

            return item;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (DstFormatException)
        {
        }

        return null;
    }

    /// <summary>
    /// Picks a probe by extension; anything not matched by the earlier branches falls through to
    /// the STL check, which suits the model extension set it is called with. The caught exception
    /// types all yield false.
    /// </summary>
    private static bool IsValidModelFile(string file, string extension)
    {
        try
        {
            if (extension.Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                // A file that is not a valid zip archive throws InvalidDataException, which is
                // caught below and reported as invalid.
                using var archive = ZipFile.OpenRead(file);
                return archive.Entries.Any(x =>
                    x.FullName.Equals("3D/3dmodel.model", StringComparison.OrdinalIgnoreCase)
                    || x.FullName.EndsWith("/3dmodel.model", StringComparison.OrdinalIgnoreCase));
            }

            if (extension.Equals(".dst", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = File.OpenRead(file);
                // Parsing the whole file through DstReader is the check; a malformed file surfaces
                // as DstFormatException.
                DstReader.Read(stream, null);
                return true;
            }

            if (extension.Equals(".glb", StringComparison.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                // The 12-byte minimum guards the two 4-byte reads; BinaryReader reads
                // little-endian, and the first value must equal the fixed constant and the second
                // must equal 2.
                if (info.Length < 12) return false;
                using var stream = File.OpenRead(file);
                using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true);
                var magic = reader.ReadUInt32();
                var version = reader.ReadUInt32();
                return magic == 0x46546C67 && version == 2;
            }

            if (extension.Equals(".obj", StringComparison.OrdinalIgnoreCase))
            {
                using var reader = new StreamReader(file, System.Text.Encoding.ASCII, true, 4096);
                var vertices = 0; var faces = 0;
                // Succeeds at the third vertex line once one face line has been seen; the position
                // test is on the underlying stream, which the reader advances in buffer-sized
                // steps, so it caps how much of a large file is read.
                while (reader.ReadLine() is { } line && reader.BaseStream.Position < 2097152)
                {
                    var trimmed = line.TrimStart();
                    if (trimmed.StartsWith("v ", StringComparison.Ordinal)) vertices++;
                    if (trimmed.StartsWith("f ", StringComparison.Ordinal)) faces++;
                    if (vertices >= 3 && faces >= 1) return true;
                }
                return false;
            }

            if (extension.Equals(".ply", StringComparison.OrdinalIgnoreCase))
            {
                using var reader = new StreamReader(file, System.Text.Encoding.ASCII, true, 256);
                // The first line must be exactly "ply" after trimming and the second must start
                // with "format "; a missing line gives null and fails the test.
                var first = reader.ReadLine(); var second = reader.ReadLine();
                return first?.Trim() == "ply" && (second?.TrimStart().StartsWith("format ", StringComparison.OrdinalIgnoreCase) ?? false);
            }

            if (extension.Equals(".gltf", StringComparison.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                if (info.Length < 2) return false;
                using var stream = File.OpenRead(file);
                // At most 8192 bytes are read, and a single Read may return fewer, so the check
                // for a leading brace and an "asset" key only sees the start of the file.
                var buffer = new byte[Math.Min(info.Length, 8192)];
                var read = stream.Read(buffer, 0, buffer.Length);
                var probe = System.Text.Encoding.UTF8.GetString(buffer, 0, read).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                return probe.StartsWith('{') && probe.Contains("\"asset\"", StringComparison.Ordinal);
            }

            // Binary STL has an 80-byte header, a 4-byte triangle count and 50 bytes per triangle,
            // so anything shorter than 84 bytes cannot hold even an empty binary file.
            var stlInfo = new FileInfo(file);
            if (stlInfo.Length < 84) return false;
            using var fs = File.OpenRead(file);
            using var br = new BinaryReader(fs, System.Text.Encoding.ASCII, true);
            // The count at offset 80 is read first, then the stream is rewound to read the first
            // five bytes as a possible "solid" keyword.
            fs.Position = 80; var count = br.ReadUInt32(); fs.Position = 0;
            var probeBytes = br.ReadBytes(5);
            var keyword = System.Text.Encoding.ASCII.GetString(probeBytes);
            // Computed in ulong, so a large count cannot overflow; e.g. count 2 expects 84 + 100 =
            // 184 bytes, and a file starting with "solid" passes as binary only if its length is
            // exactly 184, otherwise it is checked as ASCII below.
            if (count > 0 && 84UL + count * 50UL <= (ulong)stlInfo.Length &&
                (!keyword.Equals("solid", StringComparison.OrdinalIgnoreCase) || 84UL + count * 50UL == (ulong)stlInfo.Length))
                return true;
            fs.Position = 0;
            using var sr = new StreamReader(fs, System.Text.Encoding.ASCII, true, 4096, leaveOpen: false);
            var vertexCount = 0; var facetCount = 0;
            // ASCII STL passes once three vertex lines and one facet line are found, under the
            // same position cap as the OBJ probe.
            while (sr.ReadLine() is { } headerLine && sr.BaseStream.Position < 2097152)
            {
                var trimmed = headerLine.TrimStart();
                if (trimmed.StartsWith("vertex ", StringComparison.OrdinalIgnoreCase)) vertexCount++;
                if (trimmed.StartsWith("facet ", StringComparison.OrdinalIgnoreCase)) facetCount++;
                if (vertexCount >= 3 && facetCount >= 1) return true;
            }
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (DstFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks each segment below the drive root against the excluded names; paths that cannot be
    /// resolved are treated as not excluded.
    /// </summary>
    public static bool IsExcludedFromComputerIndex(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath) ?? string.Empty;
            return ContainsExcludedDirectory(Path.GetRelativePath(root, fullPath));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Measured from the scan root, so excluded names above the root are ignored; a root of
    /// C:\Windows\Models gives "." for itself and is not skipped.
    /// </summary>
    private static bool IsExcludedBelowRoot(string root, string path)
        => ContainsExcludedDirectory(Path.GetRelativePath(root, path));

    private static bool ContainsExcludedDirectory(string relativePath)
        => relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(ComputerScanExcludedDirectoryNames.Contains);

    /// <summary>
    /// Iterative depth-first walk with an explicit stack; files of a directory are yielded before
    /// its subdirectories are pushed, and the sequence is lazy, so nothing is read until the caller
    /// iterates.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(
        string root,
        CancellationToken cancellationToken,
        bool excludeApplicationDirectories)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested) yield break;

            var directory = pending.Pop();
            // Filtering on pop means an excluded directory is never listed, and so neither are the
            // folders below it.
            if (excludeApplicationDirectories && IsExcludedBelowRoot(root, directory))
                continue;

            IEnumerable<string> files;
            IEnumerable<string> directories;

            try
            {
                // These calls can throw immediately for a missing or denied directory, which skips
                // that directory and all of its subdirectories.
                files = Directory.EnumerateFiles(directory);
                directories = Directory.EnumerateDirectories(directory);
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            catch (IOException) { continue; }

            IEnumerator<string> fileEnumerator;
            try
            {
                fileEnumerator = files.GetEnumerator();
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (IOException) { continue; }

            using (fileEnumerator)
            {
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested) yield break;
                    // MoveNext can throw partway through a listing; breaking keeps the files
                    // already yielded and still goes on to the subdirectories.
                    try { if (!fileEnumerator.MoveNext()) break; }
                    catch (UnauthorizedAccessException) { break; }
                    catch (DirectoryNotFoundException) { break; }
                    catch (IOException) { break; }
                    yield return fileEnumerator.Current;
                }
            }

            IEnumerator<string> directoryEnumerator;
            try
            {
                directoryEnumerator = directories.GetEnumerator();
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (IOException) { continue; }

            using (directoryEnumerator)
            {
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested) yield break;
                    try { if (!directoryEnumerator.MoveNext()) break; }
                    catch (UnauthorizedAccessException) { break; }
                    catch (DirectoryNotFoundException) { break; }
                    catch (IOException) { break; }

                    var subDirectory = directoryEnumerator.Current;
                    // Reparse points such as junctions and symbolic links are not pushed, so links
                    // that loop back up the tree cannot cause endless revisits.
                    try { if ((File.GetAttributes(subDirectory) & FileAttributes.ReparsePoint) == 0) pending.Push(subDirectory); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}

/// <summary>
/// Snapshot sent to the progress receiver; NewModels holds only the models found since the previous
/// report, while ModelsFound is the running total.
/// </summary>
public sealed record ScanProgress(
    int FilesVisited,
    int ModelsFound,
    string CurrentRoot,
    string CurrentPath,
    IReadOnlyList<ModelItem> NewModels);
