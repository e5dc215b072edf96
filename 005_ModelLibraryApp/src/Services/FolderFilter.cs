using System.Text.Json;

namespace ModelLibrary.App.Services;

/// <summary>
/// Which library folders the model list shows. An empty state shows every model.
/// </summary>
/// <remarks>
/// A folder's ticks live in <see cref="_rules" />, keyed by the full path of the folder that was
/// clicked. Deeper rules win: the nearest rule above a folder decides whether it is included.
/// </remarks>
public sealed class FolderFilterState
{
    /// <summary>
    /// Keys are full folder paths without a trailing separator, compared ignoring case; a value of
    /// false records a folder unticked beneath a ticked ancestor.
    /// </summary>
    private readonly Dictionary<string, bool> _rules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when at least one folder is ticked.
    /// </summary>
    public bool HasSelection => _rules.Values.Any(selected => selected);

    /// <summary>How many folders are ticked.</summary>
    public int SelectedCount => _rules.Values.Count(selected => selected);

    /// <summary>
    /// True when the folder counts as included: the nearest saved rule on it or an ancestor says so.
    /// False when nothing is ticked at all.
    /// </summary>
    public bool IncludesFolder(string folderPath)
    {
        // With nothing ticked no folder counts as included, even though IncludesModel shows every
        // model in that state.
        if (!HasSelection)
        {
            return false;
        }

        // The walk starts at the folder itself and climbs one parent at a time until
        // GetDirectoryName returns null past the root, so the first rule found is always the
        // deepest one.
        for (string? folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
             folder != null;
             folder = Path.GetDirectoryName(folder))
        {
            if (_rules.TryGetValue(folder, out bool selected))
            {
                // Nearest rule wins: deeper selections and deselections override the one above.
                return selected;
            }
        }

        // No rule on the folder or any ancestor: the folder sits outside every ticked subtree.
        return false;
    }

    /// <summary>
    /// True when the model's folder counts as included, or when nothing is ticked at all.
    /// </summary>
    /// <param name="filePath">The model's full file path.</param>
    /// <returns>True when the model should be shown.</returns>
    public bool IncludesModel(string filePath)
    {
        // An empty filter means no folder filtering at all, so every model shows.
        if (!HasSelection)
        {
            return true;
        }

        // A model path with no directory part, such as a bare root, is never shown while a
        // selection exists.
        string? folder = Path.GetDirectoryName(filePath);
        return folder != null && IncludesFolder(folder);
    }

    /// <summary>
    /// Records a folder's tick, dropping the rules of the folder and everything below it first. When no
    /// folder is left ticked, every rule is cleared.
    /// </summary>
    /// <param name="folderPath">The folder whose tick changed.</param>
    /// <param name="selected">Its new tick.</param>
    public void SetFolder(string folderPath, bool selected)
    {
        // The path is normalized the same way IncludesFolder normalizes, so "C:\A\" and "C:\a"
        // land on one key.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        // The keys are copied into an array first because removing from the dictionary while
        // enumerating Keys would throw.
        string[] below = [.. _rules.Keys.Where(path => IsSameOrDescendant(path, folder))];
        foreach (string path in below)
        {
            // Its subfolders' own rules would outrank this choice otherwise.
            _rules.Remove(path);
        }

        _rules[folder] = selected;
        // Unticking the last ticked folder can leave only false rules, and those would hide
        // nothing useful; clearing returns to show-all.
        if (!HasSelection)
        {
            _rules.Clear();
        }
    }

    /// <summary>
    /// Clears every tick so all folders show.
    /// </summary>
    public void ShowAll()
    {
        _rules.Clear();
    }

    /// <summary>
    /// Read the library's current folder rules.
    /// </summary>
    /// <returns>A copy of the saved tick next to each folder's full path.</returns>
    public IReadOnlyDictionary<string, bool> GetRules()
    {
        // Callers such as the store get a separate dictionary, so serializing it never sees later
        // ticks.
        return new Dictionary<string, bool>(_rules, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the rules with saved ones, the inverse of <see cref="GetRules" />. Keys are normalized
    /// as <see cref="SetFolder" /> normalizes them, and a key that is no valid path is skipped.
    /// </summary>
    /// <param name="saved">Folder paths and their ticks, as GetRules returned them.</param>
    public void Restore(IReadOnlyDictionary<string, bool> saved)
    {
        _rules.Clear();
        foreach ((string path, bool selected) in saved)
        {
            try
            {
                _rules[Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))] = selected;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A damaged entry is dropped; the other folders keep their ticks.
            }
        }

        // Only false rules would hide nothing useful, as in SetFolder.
        if (!HasSelection)
        {
            _rules.Clear();
        }
    }

    /// <summary>
    /// The separator check stops "C:\Models2" from counting as below "C:\Models", while a root such
    /// as "C:\" that already ends in a separator gets no second one.
    /// </summary>
    private static bool IsSameOrDescendant(string path, string ancestor)
    {
        return path.Equals(ancestor, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(ancestor
                   + (Path.EndsInDirectorySeparator(ancestor) ? "" : Path.DirectorySeparatorChar),
                   StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Saves and loads the library's folder filter as a single JSON file.
/// </summary>
/// <remarks>
/// Deleting the file falls back to showing every folder.
/// </remarks>
internal static class FolderFilterStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary",
        "folder-filter.json");

    /// <summary>
    /// Previous folder rules, or an empty state on the first run.
    /// </summary>
    /// <returns>The saved folder rules.</returns>
    internal static FolderFilterState Load()
    {
        var state = new FolderFilterState();
        try
        {
            // On the first run there is no file, and the empty state shows every folder.
            if (File.Exists(FilePath))
            {
                // A file holding JSON null deserializes to null and is treated as having no rules.
                var saved = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(FilePath))
                            ?? new Dictionary<string, bool>();
                state.Restore(saved);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged settings file just means starting again; it will be written over next time.
        }

        return state;
    }

    /// <summary>
    /// Writes to a temporary file and then moves it into place, so a crash mid-write
    /// cannot leave a half-written file behind.
    /// </summary>
    /// <param name="state">The current folder rules.</param>
    internal static void Save(FolderFilterState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The temporary file sits next to the target so the move stays within one folder and
            // replaces the target whole.
            string tempFile = FilePath + ".tmp";
            File.WriteAllText(tempFile,
                JsonSerializer.Serialize(state.GetRules(), new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempFile, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The filter just will not be remembered next time; the window carries on.
        }
    }
}
