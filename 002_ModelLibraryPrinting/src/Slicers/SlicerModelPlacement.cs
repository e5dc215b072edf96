using System.Numerics;
namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// Where the (possibly multi-mesh) model configuration is placed once sliced for
/// printing, used to fit the slicer's print surface.
/// </summary>
/// <param name="OffsetX">Horizontal x offset of the model on the print surface.</param>
/// <param name="OffsetY">Horizontal y offset of the model on the print surface.</param>
/// <param name="Parts">
/// The individual part bodies placed on the print surface, or <c>null</c> when the
/// model has none.
/// </param>
/// <param name="Scale">
/// The render scale applied to the model (1 = unscaled).
/// </param>
/// <param name="ShownMin">
/// The min corner of the shown bounds, or <c>null</c> when not set.
/// </param>
public sealed record SlicerModelPlacement(
    double OffsetX = 0, double OffsetY = 0,
    IReadOnlyList<SlicerPartPlacement>? Parts = null,
    double Scale = 1,
    Vector3? ShownMin = null);
