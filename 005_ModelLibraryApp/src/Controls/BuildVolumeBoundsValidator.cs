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
