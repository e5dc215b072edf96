using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Scene;

/// <summary>
/// Vertices for a paletted render mesh: useful geometry only, split along its paint.
/// </summary>
/// <remarks>
/// GPUs share one vertex per position, which can carry a single texture coordinate and one
/// normal apiece. A paint boundary crossing a shared vertex would otherwise give the triangles
/// on both sides the same coordinate, and so the same colour.
/// <para>
/// A vertex is either interior to one colour or sits on a boundary between colours. Interior
/// vertices keep their source and its normal; boundary vertices are duplicated per adjacent
/// colour, so each triangle holds a vertex whose coordinate names only its own colour. Each
/// coordinate lies inside its colour's column of the palette texture.
/// </para>
/// </remarks>
public sealed record PalettedMeshData(
    float[] Vertices,
    int[] Indices,
    float[] TextureCoordinates,
    float[]? Normals);

public static class PalettedMesh
{
    /// <summary>
    /// Returns null when the geometry has no paint data, so callers keep the shared-vertex mesh.
    /// </summary>
    public static PalettedMeshData? Build(ModelGeometry geometry)
    {
        var colors = geometry.TriangleColors;
        if (colors is null || colors.Palette.Count == 0)
        {
            return null;
        }

        var triangleCount = geometry.Indices.Count / 3;
        var sourceCount = geometry.Vertices.Count / 3;
        // The build needs at least one colour per triangle, or it falls back to the shared mesh.
        if (triangleCount == 0 || colors.PaletteIndexPerTriangle.Count < triangleCount)
        {
            return null;
        }

        var paletteCount = colors.Palette.Count;
        // Normals are carried over only when there is exactly one per vertex.
        var sourceNormals = geometry.Normals is { Count: var normalCount } && normalCount == geometry.Vertices.Count
            ? geometry.Normals
            : null;
        var vertices = new List<float>(geometry.Vertices.Count);
        var coordinates = new List<float>(sourceCount * 2);
        var normals = sourceNormals is null ? null : new List<float>(geometry.Vertices.Count);

        var indices = new int[triangleCount * 3];
        var firstColor = new int[sourceCount];
        var firstOutput = new int[sourceCount];
        Array.Fill(firstColor, -1);
        var boundary = new Dictionary<long, int>();

        // A source's first colour reuses its first copy. Each further colour gets one shared copy
        // per (source, colour), stored in the boundary map.
        int OutputVertex(int source, int color)
        {
            if (firstColor[source] == color)
            {
                return firstOutput[source];
            }

            var interior = firstColor[source] == -1;
            // Source and colour give distinct keys only while the colour index stays below 256.
            var key = (long)source * 256 + color;
            if (!interior && boundary.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var output = vertices.Count / 3;
            vertices.Add(geometry.Vertices[source * 3]);
            vertices.Add(geometry.Vertices[source * 3 + 1]);
            vertices.Add(geometry.Vertices[source * 3 + 2]);
            // The offset of 0.3 or 0.7, chosen by the parity of the output index, keeps u inside
            // the colour's column. For example, with 4 colours, colour 2 and an odd output: (2 +
            // 0.7) / 4 = 0.675, inside [0.5, 0.75).
            coordinates.Add((color + 0.3f + 0.4f * (output & 1)) / paletteCount);
            // v is 0.25 or 0.75, chosen by bit 1 of the output index.
            coordinates.Add(0.25f + 0.5f * ((output >> 1) & 1));
            if (sourceNormals is not null)
            {
                normals!.Add(sourceNormals[source * 3]);
                normals.Add(sourceNormals[source * 3 + 1]);
                normals.Add(sourceNormals[source * 3 + 2]);
            }

            if (interior)
            {
                firstColor[source] = color;
                firstOutput[source] = output;
            }
            else
            {
                boundary[key] = output;
            }

            return output;
        }

        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            // Palette indices beyond the palette are clamped to its last entry.
            var color = Math.Min((int)colors.PaletteIndexPerTriangle[triangle], paletteCount - 1);
            for (var corner = 0; corner < 3; corner++)
            {
                var source = geometry.Indices[(triangle * 3) + corner];
                // One out-of-range index abandons the whole build and returns null.
                if (source < 0 || source >= sourceCount)
                {
                    return null;
                }

                indices[(triangle * 3) + corner] = OutputVertex(source, color);
            }
        }

        return new PalettedMeshData(vertices.ToArray(), indices, coordinates.ToArray(), normals?.ToArray());
    }
}
