namespace ModelLibrary.Core.Interfaces;

/// <summary>
/// A per-triangle color layer extracted from a model.
/// </summary>
public sealed record TriangleColorMap(
    IReadOnlyList<ModelColor> Palette,
    IReadOnlyList<byte> PaletteIndexPerTriangle);
