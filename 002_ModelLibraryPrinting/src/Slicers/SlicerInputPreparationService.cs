/*
 * Records that carry prepared slicer input, meaning model paths, preparation counts and the import
 * folder, and the offset and removal state of each part.
 */
namespace ModelLibrary.Printing.Slicers;

public sealed record PreparedSlicerModels(
    IReadOnlyList<string> ModelPaths,
    int SanitizedThreeMfCount,
    int RemovedArtifactCount,
    string ImportDirectory,
    int DistinctColorIntentCount = 0)
{
    public bool FitsBed { get; init; } = true;
}

public sealed record SlicerPartPlacement(
    double OffsetX,
    double OffsetY,
    bool Removed = false,
    System.Numerics.Vector3? ShownMin = null);
