using System;
using System.Collections.Generic;
using System.Linq;

namespace ModelLibrary.Indexing.FileScanner;

/// <summary>
/// A group of related file types, shown as one filter in the import wizard.
/// </summary>
public sealed record FileTypeGroup(
    string Name,
    string Description,
    string ItemNoun,
    string ItemsNoun,
    IReadOnlyList<FileTypeInfo> Types)
{
    public IEnumerable<string> Extensions =>
        Types.SelectMany(type => type.Extensions);
}

/// <summary>
/// The single source of truth for the file types the library understands and
/// how they are described to users.
///
/// Format support is imported from the three existing scanners.  The optional
/// per-format records below supply import-wizard copy and attach aliases such
/// as `.jpeg` to the same row as `.jpg`.  Any supported extension without a
/// curated record still appears as its own uppercase row.
/// </summary>
public static class FileTypeCatalog
{
    /// <summary>Import-wizard copy for the optional supplementary extensions
    /// already supported by this application.</summary>
    private static readonly (string[] Extensions, string Label, string Description, bool IsRecommended)[] KnownTypes =
    [
        (["stl"], "STL", "The most common 3D printing format. Shape only, no color.", true),
        (["3mf"], "3MF", "3D print projects, often with colors and plate settings.", true),
        (["obj"], "OBJ", "3D models from modeling and scanning apps.", true),
        (["ply"], "PLY", "3D scans and point clouds.", false),
        (["glb"], "GLB", "Single-file 3D scenes for the web and AR.", false),
        (["gltf"], "glTF", "3D scenes, often with separate texture files.", false),

        (["dst"], "DST", "Tajima embroidery designs.", true),

        (["jpg", "jpeg"], "JPG / JPEG", "Photos.", true),
        (["png"], "PNG", "Screenshots and images with transparency.", true),
        (["gif"], "GIF", "Simple and animated images.", false),
        (["webp"], "WEBP", "Images saved from websites.", false),
        (["bmp"], "BMP", "Uncompressed Windows bitmaps.", false),
        (["svg"], "SVG", "Vector graphics, such as cutting files.", false),
        (["pdf"], "PDF", "Instructions, manuals and patterns.", true),

        (["mp4", "m4v"], "MP4 / M4V", "The most common video format.", false),
        (["mov"], "MOV", "Videos from iPhones and Macs.", false),
        (["avi"], "AVI", "Older Windows videos.", false),
        (["mkv"], "MKV", "Matroska videos.", false),
        (["webm"], "WEBM", "Videos saved from websites.", false),
        (["wmv"], "WMV", "Windows Media videos.", false),
        (["mpg", "mpeg"], "MPG / MPEG", "Older MPEG videos.", false),
        (["3gp"], "3GP", "Videos from older phones.", false),
    ];

    /// <summary>
    /// Built once at type initialization from the three scanners' format lists, so a scanner that
    /// adds a format changes the groups without edits here.
    /// </summary>
    public static IReadOnlyList<FileTypeGroup> Groups { get; } = Build();

    /// <summary>
    /// Flattened in group order, so a type in an earlier group wins any lookup that matches more
    /// than one group.
    /// </summary>
    public static IReadOnlyList<FileTypeInfo> Types { get; } =
        Groups.SelectMany(group => group.Types).ToArray();

    /// <summary>Every extension the application can index.</summary>
    public static IReadOnlySet<string> AllExtensions { get; } =
        Types.SelectMany(type => type.Extensions).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Extensions that the import wizard marks as recommended. Pair
    /// choices expand through <see cref="ExpandPairs"/>.</summary>
    public static IReadOnlySet<string> RecommendedExtensions { get; } =
        Types.Where(type => type.IsRecommended)
            .SelectMany(type => type.Extensions)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts ".JPG", " jpg " or null. Null and whitespace both normalize to an empty string,
    /// which no type lists.
    /// </summary>
    public static string NormalizeExtension(string? extensionOrFormat) =>
        (extensionOrFormat ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();

    public static FileTypeInfo? FindType(string? extensionOrFormat)
    {
        var extension = NormalizeExtension(extensionOrFormat);
        // The extension list is case-sensitive here, which works only because every stored
        // extension is lowercase after normalization.
        return Types.FirstOrDefault(type => type.Extensions.Contains(extension));
    }

    public static FileTypeGroup? FindGroup(string? extensionOrFormat)
    {
        var type = FindType(extensionOrFormat);
        return type is null
            ? null
            : Groups.First(group => group.Name == type.GroupName);
    }

    /// <summary>
    /// Expands chosen extensions to include known paired aliases.
    /// </summary>
    public static IReadOnlySet<string> ExpandPairs(IEnumerable<string> extensions)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var extension in extensions)
        {
            // Unknown extensions are silently dropped, so the result never holds anything outside
            // AllExtensions.
            var type = FindType(extension);
            if (type is not null)
            {
                result.UnionWith(type.Extensions);
            }
        }
        return result;
    }

    /// <summary>Defaults shown in the import wizard: recommended picks plus
    /// pairs for any extension already present in the library.</summary>
    public static IReadOnlySet<string> DefaultsFor(IEnumerable<string> formatsInLibrary)
    {
        // Recommended extensions already include both halves of each pair, because they are
        // gathered from the whole row.
        var result = new HashSet<string>(RecommendedExtensions, StringComparer.OrdinalIgnoreCase);
        // Library formats are expanded, so a library that holds only "jpeg" also preselects "jpg".
        // Formats this catalog doesn't know add nothing.
        result.UnionWith(ExpandPairs(formatsInLibrary));
        return result;
    }

    private static IReadOnlyList<FileTypeGroup> Build()
    {
        static IEnumerable<string> Normalized(IEnumerable<string> formats) =>
            formats.Select(NormalizeExtension);

        var model = Normalized(ModelFileScanner.SupportedFormats).ToArray();
        var image = Normalized(TwoDimensionalFileScanner.SupportedFormats).ToArray();

        return
        [
            Group("3D Models", "Files you can turn in 3D and send to a slicer.", "3D model", "3D models",
                model.Where(extension => extension != "dst")),
            Group("Embroidery", "Stitch files for embroidery machines.", "embroidery design", "embroidery designs",
                model.Where(extension => extension == "dst")),
            Group("Images", "Photos, pictures and graphics.", "image", "images",
                image.Where(extension => extension != "pdf")),
            Group("Documents", "PDF files, such as instructions and patterns.", "document", "documents",
                image.Where(extension => extension == "pdf")),
            Group("Videos", "Video clips, such as print timelapses.", "video", "videos",
                Normalized(VideoFileScanner.SupportedFormats)),
        ];
    }

    private static FileTypeGroup Group(
        string name,
        string description,
        string itemNoun,
        string itemsNoun,
        IEnumerable<string> extensions)
    {
        var available = extensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var types = new List<FileTypeInfo>();

        // Walking the curated list first means rows follow the curated order, and uncurated
        // extensions are appended after them.
        foreach (var (knownExtensions, label, aliasDescription, recommended) in KnownTypes)
        {
            var present = knownExtensions
                .Where(available.Contains)
                .ToArray();
            if (present.Length == 0)
            {
                continue;
            }

            // The curated label is kept only when every alias is supported. For example, if only
            // "jpeg" were available, the row would read "JPEG" instead of "JPG / JPEG", and its
            // extensions would be just ["jpeg"].
            types.Add(new FileTypeInfo(
                name,
                present.Length == knownExtensions.Length
                    ? label
                    : present[0].ToUpperInvariant(),
                aliasDescription,
                present,
                recommended));
            // Removing the matched extensions keeps them out of the fallback loop below, so each
            // extension appears in exactly one row of this group.
            available.ExceptWith(present);
        }

        // Ordinal ordering makes the fallback rows deterministic even though the set itself has no
        // order.
        foreach (var extension in available.Order(StringComparer.Ordinal))
        {
            types.Add(new FileTypeInfo(
                name,
                extension.ToUpperInvariant(),
                $"{extension.ToUpperInvariant()} files.",
                [extension],
                false));
        }

        return new FileTypeGroup(name, description, itemNoun, itemsNoun, types);
    }
}
