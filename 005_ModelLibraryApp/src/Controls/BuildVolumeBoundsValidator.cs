using System.Windows.Media.Media3D;

namespace ModelLibrary.App.Controls;

/// <summary>
/// Offsets are separate from Bounds.
/// </summary>
public sealed record ViewportModelPlacement(string Key, double OffsetX, double OffsetY, bool IsSelected, Rect3D Bounds);

public sealed record ViewportBuildVolumeStatus(
    bool IsValid,
    int InvalidModelCount,
    double LeftOverrunMm,
    double RightOverrunMm,
    double FrontOverrunMm,
    double BackOverrunMm,
    double HeightOverrunMm,
    double BelowPlateMm)
{
    /// <summary>
    /// Shared result for when no model breaks the build volume: zero invalid models and every
    /// overrun and below-plate depth zero.
    /// </summary>
    public static ViewportBuildVolumeStatus Valid { get; } = new(true, 0, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// Checks shown bounds against a build volume: a plate of the given width and depth centred on the
/// origin, its floor at Z = 0 and its ceiling at the given height (all in mm).
/// </summary>
public static class BuildVolumeBoundsValidator
{
    /// <summary>
    /// Overruns of this size or less count as touching the edge, not as outside.
    /// </summary>
    private const double ToleranceMm = 0.01;

    /// <summary>
    /// Counts the boxes that stick out of the volume and reports, for each side, the largest
    /// overrun among them. Empty boxes are skipped.
    /// </summary>
    public static ViewportBuildVolumeStatus Validate(
        IEnumerable<Rect3D> bounds,
        double widthMm,
        double depthMm,
        double heightMm)
    {
        var invalid = 0;
        double left = 0, right = 0, front = 0, back = 0, height = 0, below = 0;
        foreach (var box in bounds)
        {
            if (box.IsEmpty)
            {
                continue;
            }

            // Front is the low-Y edge, as seen from the front view.
            var boxLeft = -widthMm / 2 - box.X;
            var boxRight = box.X + box.SizeX - widthMm / 2;
            var boxFront = -depthMm / 2 - box.Y;
            var boxBack = box.Y + box.SizeY - depthMm / 2;
            var boxHeight = box.Z + box.SizeZ - heightMm;
            var boxBelow = -box.Z;
            if (Math.Max(Math.Max(Math.Max(boxLeft, boxRight), Math.Max(boxFront, boxBack)), Math.Max(boxHeight, boxBelow))
                <= ToleranceMm)
            {
                continue;
            }

            invalid++;
            left = Math.Max(left, boxLeft);
            right = Math.Max(right, boxRight);
            front = Math.Max(front, boxFront);
            back = Math.Max(back, boxBack);
            height = Math.Max(height, boxHeight);
            below = Math.Max(below, boxBelow);
        }

        return invalid == 0
            ? ViewportBuildVolumeStatus.Valid
            : new ViewportBuildVolumeStatus(false, invalid, left, right, front, back, height, below);
    }
}
