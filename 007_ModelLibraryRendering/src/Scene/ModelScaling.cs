using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Scene;

/// <summary>Uniform model scaling.</summary>
public static class ModelScaling
{
    public const double MinFactor = 0.0001;
    public const double MaxFactor = 1000;

    /// <summary>Fraction of the fittable space used, so nothing touches the build-plate edge.</summary>
    public const double FitMargin = 0.98;

    public static bool IsValid(double factor) =>
        double.IsFinite(factor) && factor >= MinFactor && factor <= MaxFactor;

    public static bool IsIdentity(double factor) => Math.Abs(factor - 1) < 1e-9;

    /// <summary>
    /// Scales mesh coordinates uniformly. Returns the geometry unchanged for identity scale.
    /// </summary>
    public static ModelGeometry Scale(ModelGeometry geometry, double factor)
    {
        if (!IsValid(factor))
            throw new ArgumentOutOfRangeException(nameof(factor), factor, "Scale must be between 0.01% and 100,000%.");
        // Identity returns the same instance, so callers must not assume they received a copy.
        if (IsIdentity(factor)) return geometry;

        var f = (float)factor;
        var vertices = geometry.Vertices;
        var scaled = new float[vertices.Count];
        for (var i = 0; i < scaled.Length; i++) scaled[i] = vertices[i] * f;
        return geometry with { Vertices = scaled };
    }

    /// <summary>How <see cref="Scale"/> affects the reported bounding info.</summary>
    public static ModelBounds Scale(ModelBounds bounds, double factor)
    {
        // No range check here; a negative factor would swap minimums and maximums.
        var f = (float)factor;
        return new ModelBounds(bounds.MinX * f, bounds.MinY * f, bounds.MinZ * f, bounds.MaxX * f, bounds.MaxY * f, bounds.MaxZ * f);
    }

    /// <summary>Uniform factor that sets the model's largest dimension to <paramref name="targetMm"/>.</summary>
    public static double? FactorForSize(double currentMm, double targetMm)
    {
        if (!double.IsFinite(currentMm) || !double.IsFinite(targetMm) || currentMm <= 0 || targetMm <= 0) return null;
        var factor = targetMm / currentMm;
        // Example: a 200 mm model set to 50 mm gives 0.25; ratios outside 0.0001..1000 return
        // null.
        return IsValid(factor) ? factor : null;
    }

    /// <summary>
    /// Largest uniform factor that keeps the scaled model inside the build
    /// region, leaving the model at its natural aspect ratio. Null when any
    /// dimension is degenerate.
    /// </summary>
    public static double? FactorToFit(
        double widthMm, double depthMm, double heightMm,
        double plateWidthMm, double plateDepthMm, double plateHeightMm)
    {
        var dimensions = new[] { (widthMm, plateWidthMm), (depthMm, plateDepthMm), (heightMm, plateHeightMm) };
        var factor = double.PositiveInfinity;
        foreach (var (size, available) in dimensions)
        {
            if (!double.IsFinite(size) || !double.IsFinite(available) || available <= 0) return null;
            // Near-zero dimensions such as a flat plate do not limit the factor; if all three are
            // near zero, nothing limits it and null is returned.
            if (size > 1e-9) factor = Math.Min(factor, available / size);
        }
        if (double.IsInfinity(factor)) return null;

        // Example: a 100x50x20 model on a 200x200x200 plate is limited by width to 2, then scaled
        // to 1.96.
        factor *= FitMargin;
        return IsValid(factor) ? factor : null;
    }
}
