/*
 * Turns a list of scanned library folders and the file paths of loaded items into a tree for
 * filtering by folder, and keeps its check marks in step with a FolderFilterState. Build makes one
 * top node per library folder and hangs subfolder nodes under it for each item directory inside
 * it. Directories outside every library folder go under one extra section, and the tree is then
 * sorted, totalled and expanded. RefreshChecks derives tri-state check marks from the state, and
 * ChangesFor turns a click on a node into path selections.
 */
using ModelLibrary.App.Services;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.Library;

namespace ModelLibrary.App.ViewModels;

/// <summary>Builds and checks the folder filter tree from scanned folders and loaded item paths.</summary>
public static class FolderFilterTree
{
    public static IReadOnlyList<FolderFilterNode> Build(
        IReadOnlyList<LibraryFolder> folders,
        IEnumerable<string> itemPaths)
    {
        // The raw paths are passed to FindCoveringFolder, while node keys are full paths without a
        // trailing separator, so a returned root is trimmed before lookup.
        string[] roots = folders.Select(folder => folder.Path).ToArray();
        List<FolderFilterNode> nodes = folders
            .Select(folder => new FolderFilterNode(
                FolderFilterNodeKind.LibraryFolder,
                Trim(folder.Path),
                LibraryChangeText.FolderName(folder.Path),
                LibraryChangeText.ParentPath(folder.Path)) {
                IsOnline = folder.IsOnline
            })
            .ToList();
        // Lookups ignore case, and two folders whose trimmed paths match make ToDictionary throw.
        Dictionary<string, FolderFilterNode> byPath = nodes.ToDictionary(
            node => node.FullPath,
            StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> individual = new(StringComparer.OrdinalIgnoreCase);

        foreach (string path in itemPaths) {
            // A path with no directory part yields null, and its item is not counted anywhere.
            string? directory = Path.GetDirectoryName(path);
            if (directory is null) {
                continue;
            }
            directory = Trim(directory);
            string? root = LibraryFolderPaths.FindCoveringFolder(roots, path);
            if (root is not null) {
                // An item directly in a library folder finds the library node itself; a deeper
                // item gets a chain of subfolder nodes, and only its own directory's count grows.
                GetOrAdd(byPath, Trim(root), directory).DirectCount++;
            }
            else {
                individual[directory] = individual.GetValueOrDefault(directory) + 1;
            }
        }

        var result = new List<FolderFilterNode>(nodes);
        if (individual.Count > 0) {
            // The section has no FullPath, so Refresh and ChangesFor act on it only through its
            // children.
            var section = new FolderFilterNode(
                FolderFilterNodeKind.IndividualFiles,
                null,
                "Individual files",
                "Added one at a time, not in a library folder");
            foreach ((string path, int count) in individual.OrderBy(
                entry => entry.Key,
                StringComparer.OrdinalIgnoreCase)) {
                section.Children.Add(new FolderFilterNode(
                    FolderFilterNodeKind.IndividualFolder,
                    path,
                    LibraryChangeText.FolderName(path),
                    path) { DirectCount = count });
            }
            result.Add(section);
        }

        // Only the children are sorted, so the top level keeps the folder order with the
        // individual section last.
        foreach (FolderFilterNode node in result) {
            Sort(node);
            Total(node);
            node.IsExpanded = node.Children.Count > 0;
        }
        return result;
    }

    public static void RefreshChecks(IEnumerable<FolderFilterNode> roots, FolderFilterState state)
    {
        foreach (FolderFilterNode root in roots) {
            Refresh(root, state);
        }
    }

    public static IReadOnlyList<(string Path, bool Selected)> ChangesFor(
        FolderFilterNode node,
        IEnumerable<FolderFilterNode> roots,
        FolderFilterState state)
    {
        // A fully checked node is deselected on click, and an unchecked or partly checked (null)
        // node is selected.
        bool selected = node.IsChecked != true;
        // The section stands for all of its directories at once.
        string[] paths = node.FullPath is { } directPath
            ? [directPath]
            : node.Children.Select(child => child.FullPath!).ToArray();
        var changes = paths.Select(changed => (changed, selected)).ToList();
        if (!selected) {
            return changes;
        }

        // When selecting, any library folder that Covers relates to a different changed path, and
        // that the state does not include, is added afterwards as a deselect entry.
        foreach (FolderFilterNode library in roots.Where(root => root.Kind == FolderFilterNodeKind.LibraryFolder)) {
            if (paths.Any(changed =>
                    !changed.Equals(library.FullPath, StringComparison.OrdinalIgnoreCase) &&
                    LibraryFolderPaths.Covers(changed, library.FullPath!)) &&
                !state.IncludesFolder(library.FullPath!)) {
                changes.Add((library.FullPath!, false));
            }
        }
        return changes;
    }

    private static bool? Refresh(FolderFilterNode node, FolderFilterState state)
    {
        // Children are refreshed first, so each node's mark rests on already updated child marks.
        List<bool?> children = node.Children.Select(child => Refresh(child, state)).ToList();
        // A node's own folder state counts only when it holds items directly or is a leaf, so a
        // folder with only subfolders is checked purely from them.
        if (node.FullPath is not null && (node.DirectCount > 0 || node.Children.Count == 0)) {
            children.Add(state.IncludesFolder(node.FullPath));
        }
        // No entries gives false, all true gives true, all false gives false; with one subfolder
        // included and one not, the parent gets null.
        node.IsChecked = children.Count == 0
            ? false
            : children.All(value => value == true)
                ? true
                : children.All(value => value == false)
                    ? false
                    : null;
        return node.IsChecked;
    }

    private static FolderFilterNode GetOrAdd(
        Dictionary<string, FolderFilterNode> nodes,
        string root,
        string directory)
    {
        if (nodes.TryGetValue(directory, out FolderFilterNode? existing)) {
            return existing;
        }
        string? parent = Path.GetDirectoryName(directory);
        // Walking up the directory names stops at the first path already in the dictionary, and
        // falls back to the library node if the parents run out. For C:\Lib\A\B with only C:\Lib
        // present, A is created under the library and B under A.
        FolderFilterNode parentNode = parent is null ? nodes[root] : GetOrAdd(nodes, root, Trim(parent));
        var node = new FolderFilterNode(
            FolderFilterNodeKind.Subfolder,
            directory,
            LibraryChangeText.FolderName(directory),
            "");
        parentNode.Children.Add(node);
        nodes[directory] = node;
        return node;
    }

    private static void Sort(FolderFilterNode node)
    {
        // Children are copied out before Clear so they can be re-added in name order, ignoring
        // case.
        FolderFilterNode[] children = node.Children
            .OrderBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        node.Children.Clear();
        foreach (FolderFilterNode child in children) {
            Sort(child);
            node.Children.Add(child);
        }
    }

    /// <summary>
    /// A library with 2 direct items and subfolders totalling 3 and 4 gets a TotalCount of 9.
    /// </summary>
    private static int Total(FolderFilterNode node)
        => node.TotalCount = node.DirectCount + node.Children.Sum(Total);

    /// <summary>
    /// GetFullPath resolves relative parts, and removing the trailing separator lets "C:\Lib\" and
    /// "C:\Lib" share one key.
    /// </summary>
    private static string Trim(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
