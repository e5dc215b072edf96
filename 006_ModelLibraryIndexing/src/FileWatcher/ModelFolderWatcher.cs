namespace ModelLibrary.Indexing.FileWatcher;

/// <summary>
/// The model files that changed under one watched folder.
/// </summary>
public sealed record LibraryFolderChanges(string Folder, IReadOnlyList<string> Paths);

/// <summary>
/// Watches the folders that model libraries cover, so they can be kept up to date without manually
/// rescanning.
/// </summary>
/// <remarks>
/// File events arrive far faster than they are useful - one save raises many - so they are coalesced
/// into a single <see cref="FilesChanged"/> notification per folder once events stop arriving for
/// <see cref="DefaultDebounce"/>. A guaranteed flush still happens within <c>maximumDelay</c> of the
/// first event, so a slow but constant trickle of events cannot defer the notification forever.
/// </remarks>
public sealed class ModelFolderWatcher : IDisposable
{
    /// <summary>
    /// How much quiet to wait for after a file event before raising <see cref="FilesChanged"/> - a
    /// save is several events (temp file, write, rename), and indexing it once is enough.
    /// </summary>
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(2);

    private readonly TimeSpan _debounce;

    /// <summary>
    /// The longest the first event of a batch may wait, however often new ones arrive - the
    /// guarantee that a constant trickle of saves cannot defer the notification for ever.
    /// </summary>
    private readonly TimeSpan _maximumDelay;

    private readonly object _lock = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingRescans = new(StringComparer.OrdinalIgnoreCase);

    private readonly Timer _timer;

    /// <summary>
    /// When unseen changes first arrived - the clock <see cref="_maximumDelay"/> runs on, kept apart
    /// from the debounce timer so later events cannot push it back out again.
    /// </summary>
    private DateTime? _firstPendingUtc;

    private bool _disposed;

    /// <summary>
    /// Decides whether a path changed inside a watched folder is a model file worth re-indexing.
    /// </summary>
    /// <remarks>
    /// Configurable so a front end that adds file types can teach the watcher about them too.
    /// </remarks>
    public Func<string, bool> IsWantedFile { get; set; } =
        path => FileScanner.ModelFileScanner.IsSupportedFile(path, true);

    /// <param name="debounce">Quiet period to wait after the last file event before notifying.</param>
    /// <param name="maximumDelay">
    /// Longest anything may wait after the first event however busy the folder stays; defaults to five
    /// times <paramref name="debounce"/>.
    /// </param>
    public ModelFolderWatcher(
        TimeSpan? debounce = null,
        TimeSpan? maximumDelay = null)
    {
        _debounce = debounce ?? DefaultDebounce;
        // With the two-second default the cap is ten seconds: a batch is flushed at most ten
        // seconds after its first event however busy the folder stays.
        _maximumDelay = maximumDelay ?? _debounce * 5;
        // No due time is given, so the timer stays idle until ScheduleFlush first arms it.
        _timer = new Timer(_ => Flush());
    }

    /// <summary>
    /// Raised with the model files that changed inside one watched folder.
    /// </summary>
    public event EventHandler<LibraryFolderChanges>? FilesChanged;

    /// <summary>
    /// Raised with a folder whose watcher broke - its buffer overflowed, or the folder went away - so
    /// it can be indexed afresh instead of watched again.
    /// </summary>
    public event EventHandler<string>? RescanRequested;

    /// <summary>
    /// The folders currently watched.
    /// </summary>
    public IReadOnlyCollection<string> WatchedFolders
    {
        get
        {
            lock (_lock)
            {
                return _watchers.Keys.ToArray();
            }
        }
    }

    /// <summary>
    /// Makes <paramref name="folders"/> exactly the set watched, releasing any held under the rest.
    /// </summary>
    /// <returns>The folders watched afterwards; one that could not be watched is simply missing.</returns>
    public IReadOnlyCollection<string> SetFolders(IEnumerable<string> folders)
    {
        var wanted = folders.ToHashSet(StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Copied to an array first because the loop removes entries from the dictionary it is
            // reading.
            foreach (var folder in _watchers.Keys.Where(folder => !wanted.Contains(folder)).ToArray())
            {
                // Pending changes and rescans for a released folder are dropped too, so nothing is
                // reported for a folder no longer watched.
                _watchers[folder].Dispose();
                _watchers.Remove(folder);
                _pending.Remove(folder);
                _pendingRescans.Remove(folder);
            }

            foreach (var folder in wanted.Where(folder => !_watchers.ContainsKey(folder)))
            {
                var watcher = TryCreateWatcher(folder);
                if (watcher is not null)
                {
                    _watchers[folder] = watcher;
                }
            }

            return _watchers.Keys.ToArray();
        }
    }

    /// <summary>
    /// Watches <paramref name="folder"/>, recursively, or declines: a folder that cannot be watched
    /// (missing now, unsupported) simply is not.
    /// </summary>
    private FileSystemWatcher? TryCreateWatcher(string folder)
    {
        FileSystemWatcher? watcher = null;

        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite,

                // A large buffer is the cheapest insurance against losing events outright - events
                // arrive in bursts and can overflow the default buffer long before they are handled.
                InternalBufferSize = 65_536
            };

            // Created is not filtered here because a new directory is relevant as well; IsRelevant
            // decides in OnPathChanged.
            watcher.Created += (_, e) => OnPathChanged(folder, e.FullPath, false);
            watcher.Changed += (_, e) =>
            {
                // Writes to files that are not models would only trip the debounce for nothing gained.
                if (IsWantedFile(e.FullPath))
                {
                    OnPathChanged(folder, e.FullPath, false);
                }
            };
            watcher.Deleted += (_, e) => OnPathChanged(folder, e.FullPath, true);
            watcher.Renamed += (_, e) =>
            {
                // A rename is reported as the old path gone and the new one present, so a file
                // renamed out of or into a model extension is still seen.
                OnPathChanged(folder, e.OldFullPath, true);
                OnPathChanged(folder, e.FullPath, false);
            };

            watcher.Error += (_, _) => OnWatcherFailed(folder);

            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The watcher may already exist when setting up events or enabling it throws, so it is
            // released before declining.
            watcher?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> is worth re-indexing - a deletion, a model file, or a directory
    /// that now exists.
    /// </summary>
    private bool IsRelevant(string path, bool gone) =>
        gone || IsWantedFile(path) || Directory.Exists(path);

    private void OnPathChanged(string folder, string path, bool gone)
    {
        // Checked before taking the lock since it touches the disk and calls a user-supplied
        // filter.
        if (!IsRelevant(path, gone))
        {
            return;
        }

        lock (_lock)
        {
            // A folder released between the event and here has no pending entry, so its changes are
            // discarded rather than growing one nobody will ever flush.
            if (_disposed || !_watchers.ContainsKey(folder))
            {
                return;
            }

            if (!_pending.TryGetValue(folder, out var paths))
            {
                _pending[folder] = paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            paths.Add(path);

            ScheduleFlush();
        }
    }

    private void OnWatcherFailed(string folder)
    {
        lock (_lock)
        {
            // Removing the watcher means later events for this folder are discarded; a repeated
            // Error for it returns here without asking for a second rescan.
            if (_disposed || !_watchers.Remove(folder, out var watcher))
            {
                return;
            }

            watcher.Dispose();
            // Changes already gathered are dropped because the rescan will cover them.
            _pending.Remove(folder);
            _pendingRescans.Add(folder);
            ScheduleFlush();
        }
    }

    private void ScheduleFlush()
    {
        var now = DateTime.UtcNow;
        // Only the first event of a batch sets the clock; Flush clears it, so the next batch
        // starts its own.
        _firstPendingUtc ??= now;

        var untilMaximum = _firstPendingUtc.Value + _maximumDelay - now;
        // For example, debounce two seconds, cap ten, first event nine seconds ago: the timer is
        // set to one second, not two.
        var wait = untilMaximum < _debounce ? untilMaximum : _debounce;

        // Rearming the one-shot timer replaces any earlier due time, which is what lets each new
        // event push the flush back until the cap is near.
        _timer.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
    }

    private void Flush()
    {
        LibraryFolderChanges[] changes;
        string[] rescans;

        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Taken as copies so the sets can be cleared and refilled by new events while handlers
            // run.
            changes = _pending
                .Select(pair => new LibraryFolderChanges(pair.Key, [.. pair.Value]))
                .ToArray();
            rescans = [.. _pendingRescans];

            _pending.Clear();
            _pendingRescans.Clear();
            _firstPendingUtc = null;
        }

        // Outside the lock - handlers may be slow and must not hold it.
        foreach (var folder in rescans)
        {
            // Rescans go out before file changes, so a handler can rebuild a broken folder before
            // any lighter updates arrive.
            RescanRequested?.Invoke(this, folder);
        }

        foreach (var change in changes)
        {
            FilesChanged?.Invoke(this, change);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
            _pending.Clear();
            _pendingRescans.Clear();
        }

        // Outside the lock, and a callback already running sees _disposed under the lock and
        // returns without raising events.
        _timer.Dispose();
    }
}
