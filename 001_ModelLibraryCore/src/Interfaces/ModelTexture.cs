namespace ModelLibrary.Core.Interfaces;

/// <summary>
/// A texture referenced by a 3D model. <see cref="Data"/> holds the raw
/// image bytes (e.g. PNG) extracted from the model file.
///
/// Each texture carries a tile style for each axis (default "wrap") and a
/// filter (default "auto"). Loaders without texture metadata can leave
/// these at their defaults.
/// </summary>
public sealed record ModelTexture(
    string ContentType,
    IReadOnlyList<byte> Data,
    IReadOnlyList<float> Coordinates,
    IReadOnlyList<int> TriangleCoordinateIndices,
    string TileStyleU = "wrap",
    string TileStyleV = "wrap",
    string Filter = "auto");
