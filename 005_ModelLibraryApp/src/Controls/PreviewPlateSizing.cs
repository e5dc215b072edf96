/*
 * Works out a plate size that is at least the printer bed and at least 2.8 times the model's
 * farthest reach from the origin on each axis.
 */
using System.Windows.Media.Media3D;

namespace ModelLibrary.App.Controls;

internal static class PreviewPlateSizing
{
    internal static (double Width, double Depth) Calculate(
        double printerWidthMm,
        double printerDepthMm,
        Rect3D modelBounds)
    {
        if (modelBounds.IsEmpty)
        {
            return (printerWidthMm, printerDepthMm);
        }

        var reachX = Math.Max(
            Math.Abs(modelBounds.X),
            Math.Abs(modelBounds.X + modelBounds.SizeX));
        var reachY = Math.Max(
            Math.Abs(modelBounds.Y),
            Math.Abs(modelBounds.Y + modelBounds.SizeY));

        // Example: bounds X from -30 with SizeX 100 give reach max(30, 70) = 70, so 70 × 2 × 1.4 =
        // 196, which beats a 180 bed.
        return (
            Math.Max(printerWidthMm, reachX * 2 * 1.4),
            Math.Max(printerDepthMm, reachY * 2 * 1.4));
    }

    /// <summary>
    /// The square form feeds one size into both axes and keeps the larger result.
    /// </summary>
    internal static double Calculate(double printerSizeMm, Rect3D modelBounds)
    {
        var (width, depth) = Calculate(printerSizeMm, printerSizeMm, modelBounds);
        return Math.Max(width, depth);
    }
}
