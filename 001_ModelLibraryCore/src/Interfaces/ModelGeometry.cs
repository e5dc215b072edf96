/*
 * Immutable mesh data returned by model loaders: vertices and indices, plus optional normals,
 * textures, a single color and per-triangle colors.
 */
namespace ModelLibrary.Core.Interfaces;

public sealed record ModelGeometry(
    IReadOnlyList<float> Vertices,
    IReadOnlyList<int> Indices,
    IReadOnlyList<float>? Normals = null,
    IReadOnlyList<ModelTexture>? Textures = null,
    ModelColor? Color = null,
    TriangleColorMap? TriangleColors = null);
