using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.App.Controls;

/// <summary>
/// One movable item for the viewport. Key is the file path, or "path::part:N" for one part of a
/// multi-part file; Geometry is already scaled; the offsets are in mm from the item's default
/// arranged position; SourcePath is the file, which keeps the parts of one file together.
/// </summary>
public sealed record ViewportModelInput(
    string Key,
    ModelGeometry Geometry,
    double OffsetX,
    double OffsetY,
    string SourcePath);
