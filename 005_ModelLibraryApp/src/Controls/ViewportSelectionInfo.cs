using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ModelLibrary.App.Controls;

/// <summary>
/// Pure summary logic for the bar under the viewport describing what
/// is selected.
/// </summary>
public static class ViewportSelectionInfo
{
    /// <summary>
    /// A pointer that moved less than this between press and release
    /// is a click, not a drag.
    /// </summary>
    public const double ClickTolerance = 4;

    /// <summary>
    /// Shown when the selection is empty.
    /// </summary>
    public const string NothingSelected =
        $"Click a part to see its size  ·  Shift+drag to move it";

    /// <summary>
    /// True when a press-to-release movement counts as a click rather
    /// than a drag.
    /// </summary>
    public static bool IsClick(Vector movement) => movement.Length < ClickTolerance;

    public static string Describe(
        IReadOnlyList<ViewportModelPlacement> selected)
    {
        if (selected.Count == 0)
        {
            return NothingSelected;
        }

        if (selected.Count == 1)
        {
            var placement = selected[0];
            // Offsets under 0.05 mm would print as "0" in the "0.#" format, so they are left out.
            var offset = Math.Abs(placement.OffsetX) >= 0.05 || Math.Abs(placement.OffsetY) >= 0.05
                ? $"  ·  moved X {Signed(placement.OffsetX)}, Y {Signed(placement.OffsetY)} mm"
                : string.Empty;
            return $"{DisplayName(placement.Key)}  ·  {Size(placement.Bounds)} mm{offset}";
        }

        // Several parts are summarised by the size of their combined bounding box, not by one line
        // per part.
        var union = Rect3D.Empty;
        foreach (var placement in selected)
        {
            union.Union(placement.Bounds);
        }

        return $"{selected.Count:N0} selected  ·  {Size(union)} mm overall";
    }

    /// <summary>
    /// "dragon-box.stl" for a whole file, "dragon-box.stl · part 2"
    /// for one part of a multi-part file.
    /// </summary>
    public static string DisplayName(string key)
    {
        var split = key.LastIndexOf("::part:", StringComparison.Ordinal);
        if (split < 0)
        {
            return Path.GetFileNameWithoutExtension(key);
        }

        var file = Path.GetFileNameWithoutExtension(key[..split]);
        // The index is zero-based, so it is shown plus one. If the suffix does not parse, only the
        // file name is shown.
        return int.TryParse(
            key[(split + "::part:".Length)..], NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var index)
            ? $"{file} · part {index + 1}"
            : file;
    }

    /// <summary>
    /// An empty box, such as a union of empty bounds, shows "?" instead of infinite sizes.
    /// </summary>
    private static string Size(Rect3D bounds) => bounds.IsEmpty
        ? "?"
        : $"{Mm(bounds.SizeX)} × {Mm(bounds.SizeY)} × {Mm(bounds.SizeZ)}";

    private static string Mm(double value) =>
        value.ToString("0.#", CultureInfo.CurrentCulture);

    private static string Signed(double value) =>
        value.ToString("+0.#;−0.#;0", CultureInfo.CurrentCulture);
}
