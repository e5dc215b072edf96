namespace ModelLibrary.App.Services;

/// <summary>A build volume in millimetres: the plate's width and depth and the printable height.</summary>
internal sealed record BuildPlateSize(double WidthMm, double DepthMm, double HeightMm)
{
    /// <summary>True when every side is a finite, positive length.</summary>
    public bool IsValid =>
        double.IsFinite(WidthMm) && double.IsFinite(DepthMm) && double.IsFinite(HeightMm)
        && WidthMm > 0 && DepthMm > 0 && HeightMm > 0;
}
