using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;

namespace ModelLibrary.App.Services;

/// <summary>
/// One entry of the model list's type filter: a name, the extensions that pick it out, and how the button
/// shows them.
/// </summary>
/// <remarks>
/// The name is the label and the extensions are the filtering both: picking the entry keeps exactly the
/// models whose format names one of them.
/// </remarks>
public sealed class FileTypeFilterOption
{
    public FileTypeFilterOption(string name, IEnumerable<string> extensions,
        FileTypeFilterKind kind = FileTypeFilterKind.Group)
    {
        Name = name;
        Kind = kind;
        // Extensions are normalized and de-duplicated here so Label and Matches agree with the
        // catalog's spelling however the caller wrote them.
        Extensions = [.. extensions.Select(FileTypeCatalog.NormalizeExtension).Distinct()];
        _extensions = new HashSet<string>(Extensions, StringComparer.OrdinalIgnoreCase);
    }

    private readonly HashSet<string> _extensions;

    /// <summary>The label the button shows.</summary>
    public string Name { get; }

    /// <summary>Who chose it: one of the catalog's groups, the catch-all, or the person.</summary>
    public FileTypeFilterKind Kind { get; }

    /// <summary>The file types it picks out, in the library's normalized spelling.</summary>
    public IReadOnlyList<string> Extensions { get; }

    /// <summary>
    /// True for the entry that keeps every model.
    /// </summary>
    public bool IsAllFiles => Kind == FileTypeFilterKind.AllFiles;

    /// <summary>The name, with the types it covers beside it unless it is the all-files entry.</summary>
    public string Label => IsAllFiles ? Name : $"{Name} ({FileTypeChoices.ShortList(Extensions)})";

    /// <summary>True when the model's format is one the filter keeps.</summary>
    /// <param name="format">The format recorded on the model.</param>
    public bool Matches(string format)
    {
        // Formats are normalized the same way as the extensions, so a model recorded as "STL" or
        // ".stl" matches an entry built from either.
        return IsAllFiles || _extensions.Contains(FileTypeCatalog.NormalizeExtension(format));
    }

    public override string ToString()
    {
        return Label;
    }
}

/// <summary>A change to which file types are switched on, and the models it would take out of the library.</summary>
/// <param name="TurnedOn">The types switched back on.</param>
/// <param name="TurnedOff">The types switched off.</param>
/// <param name="ItemsLeaving">The models, out of the whole library, those would leave.</param>
public sealed record FileTypeChange(
    IReadOnlySet<string> TurnedOn,
    IReadOnlySet<string> TurnedOff,
    IReadOnlyList<ModelItem> ItemsLeaving)
{
    /// <summary>True when nothing is switched either way.</summary>
    public bool IsEmpty => TurnedOn.Count == 0 && TurnedOff.Count == 0;
}

/// <summary>
/// Which file types a library keeps, and what choosing them means.
/// </summary>
/// <remarks>
/// The offering follows the catalog, in its order and names, so a new type or a renamed one reaches every
/// window by being catalogued.
/// </remarks>
public static class FileTypeChoices
{
    /// <summary>The longest name a custom filter can have.</summary>
    public const int MaxCustomFilterNameLength = 40;

    /// <summary>The name of the entry that picks out every model.</summary>
    public const string AllFilesName = "All files";

    /// <summary>
    /// The library's options in the order the button offers them: the all-files entry, then each group of
    /// the catalog that still has a switched on type, then the person's custom filters that still keep a
    /// switched on type.
    /// </summary>
    /// <param name="allFiles">The entry naming every type.</param>
    /// <param name="enabled">Which types are switched on.</param>
    /// <param name="customFilters">The person's saved filters, in the order they were made.</param>
    public static IReadOnlyList<FileTypeFilterOption> BuildOptions(FileTypeFilterOption allFiles,
        IReadOnlySet<string> enabled, IEnumerable<CustomFileFilter> customFilters)
    {
        // The all-files entry is always first and always present, even when every type is switched
        // off.
        var options = new List<FileTypeFilterOption> { allFiles };
        foreach (FileTypeGroup group in FileTypeCatalog.Groups)
        {
            // Only the group's switched on types count, so a group whose types are all off
            // disappears from the button.
            string[] extensions = group.Extensions.Where(enabled.Contains).ToArray();
            if (extensions.Length > 0)
            {
                options.Add(new FileTypeFilterOption(group.Name, extensions));
            }
        }

        foreach (CustomFileFilter filter in customFilters)
        {
            // A custom filter left with no switched on type is dropped from the button but stays
            // saved.
            IReadOnlyList<string> extensions = ActiveExtensions(filter, enabled);
            if (extensions.Count > 0)
            {
                options.Add(new FileTypeFilterOption(filter.Name, extensions, FileTypeFilterKind.Custom));
            }
        }

        return options;
    }

    /// <summary>
    /// The short labels of the catalogued types the extensions belong to, followed by any uncatalogued
    /// extensions in upper case.
    /// </summary>
    /// <param name="extensions">Model extensions.</param>
    public static string ShortList(IEnumerable<string> extensions)
    {
        // Catalogued types come out in catalog order; uncatalogued extensions follow, sorted, so
        // the same set always gives the same label.
        var wanted = extensions.Select(FileTypeCatalog.NormalizeExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var names = FileTypeCatalog.Types
            .Where(type => type.Extensions.Any(wanted.Contains))
            .Select(type => type.ShortLabel)
            .ToList();
        names.AddRange(wanted
            .Where(extension => FileTypeCatalog.FindType(extension) == null)
            .Order()
            .Select(extension => extension.ToUpperInvariant()));
        return string.Join(", ", names);
    }

    /// <summary>The extensions a custom filter keeps, in the catalog's order and its normalized
    /// spelling: only catalogued ones that are switched on, since a turned off type
    /// stays that way for every filter.</summary>
    public static IReadOnlyList<string> ActiveExtensions(CustomFileFilter filter, IReadOnlySet<string> enabled)
    {
        HashSet<string> chosen = filter.Extensions.Select(FileTypeCatalog.NormalizeExtension)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walking the catalog rather than the filter's own list fixes the order and silently drops
        // uncatalogued extensions.
        return FileTypeCatalog.Types.SelectMany(type => type.Extensions)
            .Where(extension => chosen.Contains(extension) && enabled.Contains(extension))
            .ToArray();
    }

    /// <summary>
    /// The types a custom filter chooses that are entirely switched off.
    /// </summary>
    /// <remarks>
    /// <see cref="ActiveExtensions" /> drops a turned off type quietly; this says which types that takes out.
    /// </remarks>
    public static IReadOnlyList<FileTypeInfo> TurnedOffTypes(CustomFileFilter filter, IReadOnlySet<string> enabled)
    {
        HashSet<string> chosen = filter.Extensions.Select(FileTypeCatalog.NormalizeExtension)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A type counts as off only when none of its extensions is switched on; a type with one
        // extension still on is left out.
        return FileTypeCatalog.Types
            .Where(type => type.Extensions.Any(chosen.Contains) && !type.Extensions.Any(enabled.Contains))
            .ToArray();
    }

    /// <summary>A note naming the filter's turned off types, or <see langword="null" /> when the
    /// filter's chosen types are all switched on.</summary>
    public static string? TurnedOffNote(CustomFileFilter filter, IReadOnlySet<string> enabled)
    {
        IReadOnlyList<FileTypeInfo> turnedOff = TurnedOffTypes(filter, enabled);
        if (turnedOff.Count == 0)
        {
            return null;
        }

        return JoinWithAnd(turnedOff.Select(type => type.ShortLabel).ToArray())
               + (turnedOff.Count == 1 ? " is" : " are") + " turned off";
    }

    /// <summary>The given types in words, group by group in the catalog's order: each type by name when its
    /// group still has a switched on type, otherwise the group's plural noun.</summary>
    public static string DescribeTypes(IEnumerable<FileTypeInfo> types, IReadOnlySet<string> enabled)
    {
        // The same type passed twice is described once.
        FileTypeInfo[] chosen = types.Distinct().ToArray();
        var parts = new List<string>();
        foreach (FileTypeGroup group in FileTypeCatalog.Groups)
        {
            FileTypeInfo[] these = chosen.Where(type => type.GroupName == group.Name).ToArray();
            if (these.Length == 0)
            {
                continue;
            }

            // A group with every type off is named by its plural noun instead of listing each
            // type.
            if (group.Extensions.Any(enabled.Contains))
            {
                parts.AddRange(these.Select(type => type.ShortLabel + " files"));
            }
            else
            {
                parts.Add(group.ItemsNoun);
            }
        }

        return JoinWithAnd(parts);
    }

    /// <summary>
    /// Why a custom filter cannot be saved, or <see langword="null" /> when it can. A name that is already
    /// taken is still allowed when it is the filter the window is editing, so an unchanged name can be
    /// saved again.
    /// </summary>
    /// <param name="name">The filter's name as typed.</param>
    /// <param name="extensions">The normalized extensions it would keep.</param>
    /// <param name="existing">The filters already saved.</param>
    /// <param name="editingName">The filter the window is editing, or <see langword="null" /> when new.</param>
    public static string? ValidateCustomFilter(string? name, IReadOnlyCollection<string> extensions,
        IEnumerable<CustomFileFilter> existing, string? editingName = null)
    {
        string trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return "Give the filter a name.";
        }

        if (trimmed.Length > MaxCustomFilterNameLength)
        {
            return $"Keep the name to {MaxCustomFilterNameLength} characters or fewer.";
        }

        // Custom names may not shadow a catalog group or the all-files entry, ignoring case, since
        // the button would show two identical labels.
        if (FileTypeCatalog.Groups.Select(group => group.Name).Append(AllFilesName)
            .Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            return $"\"{trimmed}\" is already a built-in entry in the type filter. Choose another name.";
        }

        // The editingName check lets an edited filter keep its own name, including a change of
        // case only.
        if (existing.Any(filter => filter.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                                   && !filter.Name.Equals(editingName, StringComparison.OrdinalIgnoreCase)))
        {
            return $"There is already a filter called \"{trimmed}\".";
        }

        // The extensions are checked last, so a bad name is reported before an empty type choice.
        return extensions.Count == 0 ? "Choose at least one file type." : null;
    }

    /// <summary>
    /// The models counted in words, per catalog group in the catalog's order, with models outside every
    /// group counted last as files.
    /// </summary>
    /// <param name="items">The models to count.</param>
    public static string DescribeItems(IEnumerable<ModelItem> items)
    {
        // Models with no catalogued group share the empty-string key and are counted under "file"
        // or "files".
        string[] parts = items.GroupBy(item => FileTypeCatalog.FindGroup(item.Format)?.Name ?? "")
            .Select(group =>
            {
                FileTypeGroup? entry = FileTypeCatalog.Groups.FirstOrDefault(entry => entry.Name == group.Key);
                int count = group.Count();
                string noun = entry == null
                    ? count == 1 ? "file" : "files"
                    : count == 1 ? entry.ItemNoun : entry.ItemsNoun;
                // int.MaxValue puts the uncatalogued count after every catalog group; for 3 models
                // in the first group and 1 uncatalogued model the text is "3 <ItemsNoun> and 1
                // file".
                return (Order: entry == null ? int.MaxValue : FileTypeCatalog.Groups.ToList().IndexOf(entry),
                    Text: $"{count:N0} {noun}");
            })
            .OrderBy(part => part.Order)
            .Select(part => part.Text)
            .ToArray();
        // An empty input yields "0 items" rather than an empty string.
        return parts.Length == 0 ? "0 items" : JoinWithAnd(parts);
    }

    /// <summary>The title and the message asking whether to switch off the types of the given models: it
    /// lists up to five of them, says the files stay on the computer, and warns that their favorites and
    /// categories are not kept.</summary>
    /// <param name="itemsLeaving">The library's models switching the types off would take out.</param>
    public static (string Question, string Message) TurnOffQuestion(IReadOnlyList<ModelItem> itemsLeaving)
    {
        // The type names come from each model's file path extension, not its recorded Format, and
        // follow catalog order.
        string[] typeNames = FileTypeCatalog.Types
            .Where(type => itemsLeaving.Any(item =>
                type.Extensions.Contains(FileTypeCatalog.NormalizeExtension(Path.GetExtension(item.FilePath)))))
            .Select(type => type.ShortLabel)
            .ToArray();
        string typesLine = JoinWithAnd(typeNames);
        // The opening line joins types with "or" while the question joins them with "and"; for A,
        // B and C that is "A, B or C files" and "Turn off A, B and C?".
        string fileTypesLine = typeNames.Length <= 1
            ? typesLine
            : $"{string.Join(", ", typeNames[..^1])} or {typeNames[^1]}";
        bool single = itemsLeaving.Count == 1;
        var lines = new System.Text.StringBuilder()
            .AppendLine(single ? $"Your library has 1 {fileTypesLine} file:" : $"Your library has {itemsLeaving.Count:N0} {fileTypesLine} files:");
        // Only the first five names alphabetically are listed; for 8 models the list ends "...and
        // 3 more".
        foreach (ModelItem item in itemsLeaving.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).Take(5))
        {
            lines.AppendLine($"    {Path.GetFileName(item.FilePath)}");
        }

        if (itemsLeaving.Count > 5)
        {
            lines.AppendLine($"    ...and {itemsLeaving.Count - 5:N0} more");
        }

        lines.AppendLine().AppendLine($"If you turn {typesLine} off, kis3d takes "
                                      + (single ? "this file" : "these files") + $" out of the library. "
                                      + (single ? "The file stays" : "The files stay") + " on your computer, unchanged.");
        int favorites = itemsLeaving.Count(item => item.IsFavorite);
        int categorized = itemsLeaving.Count(item => item.Categories.Count > 0);
        if (favorites > 0 || categorized > 0)
        {
            var kept = new List<string>();
            if (favorites > 0)
            {
                // With a single model the count is left out, giving "It is a favorite and has
                // categories."
                kept.Add(single ? "is a favorite" : $"{favorites:N0} {(favorites == 1 ? "is a favorite" : "are favorites")}");
            }

            if (categorized > 0)
            {
                kept.Add(single ? "has categories" : $"{categorized:N0} {(categorized == 1 ? "has" : "have")} categories");
            }

            lines.AppendLine().AppendLine((single ? "It" : "Of these,") + " " + JoinWithAnd(kept)
                + ". That is not kept: if you turn the type back on later, the file comes back without it.");
        }

        lines.AppendLine().Append($"Turn off {typesLine}?");
        return ($"Turn off {typesLine}?", lines.ToString());
    }

    /// <summary>The text with its first character in upper case.</summary>
    public static string Capitalize(string text)
    {
        // An empty string is returned unchanged instead of indexing past its end.
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    public static string JoinWithAnd(IReadOnlyList<string> parts)
    {
        // For ["A", "B", "C"] this gives "A, B and C", with no comma before "and"; an empty list
        // gives an empty string.
        return parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
    }
}
