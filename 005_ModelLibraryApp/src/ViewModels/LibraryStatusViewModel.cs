/*
 * Builds the text shown for the watched library folders: a one-line status, a summary and one row
 * per folder. LibraryChangeText formats counts, folder names and ages. The view model keeps the
 * folder list, a count of running checks and per-folder change totals that Record adds up. Every
 * public change calls Update, which rebuilds all displayed values from that state and the injected
 * clock, then raises PropertyChanged once. MarkSeen shifts the two times that decide which changes
 * count as unseen and which rows stay highlighted.
 */
using System.ComponentModel;
using ModelLibrary.Core.Models;

namespace ModelLibrary.App.ViewModels;

/// <summary>Shared text helpers for library change and status display.</summary>
public static class LibraryChangeText
{
    public static string Describe(int added, int changed, int removed, string separator = ", ")
    {
        // Zero or negative counts are left out. For example, Describe(3, 0, 1) gives "3 added, 1
        // removed", and all zeros give "no changes".
        var parts = new List<string>(3);
        if (added > 0) {
            parts.Add($"{added:N0} added");
        }
        if (changed > 0) {
            parts.Add($"{changed:N0} changed");
        }
        if (removed > 0) {
            parts.Add($"{removed:N0} removed");
        }
        return parts.Count == 0 ? "no changes" : string.Join(separator, parts);
    }

    public static string FolderName(string path)
    {
        // Trailing separators are removed first, and when no last segment remains the path is
        // returned unchanged.
        string name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : path;
    }

    public static string ParentPath(string path)
        => Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? "";

    /// <summary>Describes how long ago a UTC time was, falling back to the local time or date.</summary>
    public static string Ago(DateTime utc, DateTime nowUtc)
    {
        // Ages under a minute, including negative ones, give "just now". Minutes are truncated, so
        // 59 min 50 s gives "59 min ago". Older times show the local time on the same local day,
        // or else the date.
        TimeSpan age = nowUtc - utc;
        if (age < TimeSpan.FromMinutes(1)) {
            return "just now";
        }
        if (age < TimeSpan.FromHours(1)) {
            return $"{(int)age.TotalMinutes} min ago";
        }
        DateTime local = utc.ToLocalTime();
        return local.Date == nowUtc.ToLocalTime().Date
            ? $"at {local.ToString("t", System.Globalization.CultureInfo.CurrentCulture)}"
            : $"on {local.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Counts are formatted with group separators, and only a count of exactly 1 drops the "s": "1
    /// item", "0 items", "2 more folders".
    /// </summary>
    public static string Plural(int count, string noun) => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

    public static string Notice(IEnumerable<LibraryFolderChange> changes, int maxFolders = 3)
    {
        // Folders without changes are dropped, and the rest are ordered by path, ignoring case.
        LibraryFolderChange[] changed = changes
            .Where(change => change.Total > 0)
            .OrderBy(change => change.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        List<string> lines = changed.Take(maxFolders)
            .Select(change => FolderName(change.FolderPath) + ": " + Describe(change.Added, change.Changed, change.Removed))
            .ToList();
        // With 5 changed folders and the default limit, three lines are followed by "and 2 more
        // folders"; with none, the result is "".
        if (changed.Length > maxFolders) {
            lines.Add("and " + Plural(changed.Length - maxFolders, "more folder"));
        }
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Name and ParentPath are computed from Path on each read.
/// </summary>
public sealed class LibraryFolderStatusRow
{
    public required string Path { get; init; }
    public string Name => LibraryChangeText.FolderName(Path);
    public string ParentPath => LibraryChangeText.ParentPath(Path);
    public required bool IsOnline { get; init; }
    public required string ChangeText { get; init; }
    public required string Detail { get; init; }
    public required bool HasChanges { get; init; }
    public required bool IsHighlighted { get; init; }
}

public sealed class LibraryStatusViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Injected clock used for every timestamp and relative time, so tests can fix the time.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Per-folder totals, keyed ignoring case, accumulate over the view model's lifetime and are
    /// dropped only when their folder leaves the list.
    /// </summary>
    private readonly Dictionary<string, Activity> _activity = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<LibraryFolder> _folders = [];
    /// <summary>
    /// A counter rather than a flag, so overlapping checks keep IsChecking true until the last one
    /// ends.
    /// </summary>
    private int _checksRunning;
    /// <summary>
    /// Changes after this time are unseen; rows changed after _highlightAfterUtc, the previous seen
    /// time, stay highlighted.
    /// </summary>
    private DateTime _seenUtc = DateTime.MinValue;
    private DateTime _highlightAfterUtc = DateTime.MinValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    public LibraryStatusKind Kind { get; private set; }
    public string Text { get; private set; } = "";
    public string Summary { get; private set; } = "";
    public string LastCheckedText { get; private set; } = "";
    public bool HasUnseenChanges { get; private set; }
    public bool IsChecking => _checksRunning > 0;
    public bool HasFolders => _folders.Count > 0;
    public IReadOnlyList<LibraryFolderStatusRow> Folders { get; private set; } = [];

    public LibraryStatusViewModel(Func<DateTime>? utcNow = null)
    {
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        Update();
    }

    public void SetFolders(IReadOnlyList<LibraryFolder> folders)
    {
        // A sorted copy is stored, so later changes to the caller's list are not seen.
        _folders = folders.OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        HashSet<string> listed = _folders.Select(folder => folder.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in _activity.Keys.Where(path => !listed.Contains(path)).ToArray()) {
            _activity.Remove(path);
        }
        Update();
    }

    public void BeginCheck()
    {
        _checksRunning++;
        Update();
    }

    public void EndCheck()
    {
        // Extra EndCheck calls leave the counter at zero instead of going negative.
        if (_checksRunning > 0) {
            _checksRunning--;
        }
        Update();
    }

    public void Record(IEnumerable<LibraryFolderChange> changes)
    {
        DateTime now = _utcNow();
        // Entries with no changes create no activity, so their folder still shows "No changes".
        // LastChangeUtc is the time of this call.
        foreach (LibraryFolderChange change in changes.Where(change => change.Total > 0)) {
            if (!_activity.TryGetValue(change.FolderPath, out Activity? activity)) {
                _activity[change.FolderPath] = activity = new Activity();
            }
            activity.Added += change.Added;
            activity.Changed += change.Changed;
            activity.Removed += change.Removed;
            activity.LastChangeUtc = now;
        }
        Update();
    }

    public void MarkSeen()
    {
        // With a change at t=5, MarkSeen at t=10 clears HasUnseenChanges but keeps the row
        // highlighted; a later MarkSeen at t=20 moves the cutoff to 10 and clears it.
        _highlightAfterUtc = _seenUtc;
        _seenUtc = _utcNow();
        Update();
    }

    /// <summary>
    /// Lets callers re-run Update as the clock moves, so relative times such as "5 min ago" stay
    /// current.
    /// </summary>
    public void Refresh() => Update();

    private void Update()
    {
        DateTime now = _utcNow();
        LibraryFolder[] onlineFolders = _folders.Where(folder => folder.IsOnline).ToArray();
        int offlineFolders = _folders.Count - onlineFolders.Length;
        // The newest scan time among online folders, marked as UTC; Max of an empty nullable
        // sequence gives null, hence "not checked yet".
        DateTime? lastChecked = onlineFolders
            .Where(folder => folder.LastScannedUtc is not null)
            .Select(folder => (DateTime?)DateTime.SpecifyKind(folder.LastScannedUtc!.Value, DateTimeKind.Utc))
            .Max();
        string checkedText = lastChecked is { } utc ? "checked " + LibraryChangeText.Ago(utc, now) : "not checked yet";

        // Status priority is no folders, then a running check, then offline folders, then up to
        // date.
        if (_folders.Count == 0) {
            Kind = LibraryStatusKind.NoFolders;
            Text = "Set up library folders";
        }
        else if (IsChecking) {
            Kind = LibraryStatusKind.Checking;
            Text = "Checking library folders...";
        }
        else if (offlineFolders > 0) {
            Kind = LibraryStatusKind.Offline;
            // For example, "2 folders offline · checked 5 min ago".
            Text = LibraryChangeText.Plural(offlineFolders, "folder") + " offline · " + checkedText;
        }
        else {
            Kind = LibraryStatusKind.UpToDate;
            Text = lastChecked is null ? "Library folders not checked yet" : "Library up to date · " + checkedText;
        }

        LastCheckedText = lastChecked is { } lastUtc
            ? "Last checked " + lastUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
            : "Not checked yet";
        int added = 0;
        int changed = 0;
        int removed = 0;
        foreach (Activity activity in _activity.Values) {
            added += activity.Added;
            changed += activity.Changed;
            removed += activity.Removed;
        }
        Summary = _folders.Count == 0
            ? "No library folders yet. Click to add the folders where you keep your files."
            : $"Watching {LibraryChangeText.Plural(_folders.Count, "folder")}. {LastCheckedText}. " +
              $"Since garsario started: {LibraryChangeText.Describe(added, changed, removed)}. Click for details.";
        HasUnseenChanges = _activity.Values.Any(activity => activity.LastChangeUtc > _seenUtc);
        Folders = _folders.Select(folder => CreateRow(folder, now)).ToArray();
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private LibraryFolderStatusRow CreateRow(LibraryFolder folder, DateTime now)
    {
        _activity.TryGetValue(folder.Path, out Activity? activity);
        string itemCount = LibraryChangeText.Plural(folder.ItemCount, "item");
        return new LibraryFolderStatusRow {
            Path = folder.Path,
            IsOnline = folder.IsOnline,
            ChangeText = !folder.IsOnline
                ? "Offline · not checked"
                : activity is null
                    ? "No changes"
                    : LibraryChangeText.Describe(activity.Added, activity.Changed, activity.Removed, " · "),
            Detail = activity is null
                ? itemCount
                : itemCount + " · last change " + LibraryChangeText.Ago(activity.LastChangeUtc, now),
            HasChanges = activity is not null,
            IsHighlighted = activity is not null && activity.LastChangeUtc > _highlightAfterUtc
        };
    }

    /// <summary>
    /// Mutable running totals for one folder, summed by Record and read by Update and CreateRow.
    /// </summary>
    private sealed class Activity
    {
        public int Added;
        public int Changed;
        public int Removed;
        public DateTime LastChangeUtc;
    }
}
