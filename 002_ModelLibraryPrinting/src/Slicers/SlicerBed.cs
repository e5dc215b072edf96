/*
 * Describes a print bed in millimetres and gives its centre and size as float vectors.
 */
using System.Numerics;
namespace ModelLibrary.Printing.Slicers;

public sealed record SlicerBed(double WidthMm, double DepthMm)
{
    /// <summary>
    /// Half the width and depth at z = 0, so a 220 x 220 bed gives (110, 110, 0).
    /// </summary>
    internal Vector3 Center => new((float)(WidthMm / 2), (float)(DepthMm / 2), 0);
    internal Vector2 Size => new((float)WidthMm, (float)DepthMm);
}
