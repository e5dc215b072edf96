namespace ModelLibrary.Rendering.Scene;

/// <summary>
/// A budgeted triangle mesh: the preview would rather draw fewer, larger
/// triangles than crawl. Flat position, index and optional texture-coordinate arrays.
/// </summary>
public sealed record SimplifiedMesh(float[] Positions, int[] Indices, float[]? TextureCoordinates);

/// <summary>
/// Vertex-clustering mesh simplification (Rossignac–Borrel grid collapse):
/// all vertices inside one cell merge into their centroid, and triangles
/// that collapse degenerate (two corners in the same cell) are dropped.
/// The cell size is adapted until the triangle count fits the budget, so a
/// dense STL shrinks drastically while a small model is returned untouched.
/// It is smaller, not optimal — appearance and triangle count are the only
/// goals a preview has.
/// </summary>
public static class MeshSimplifier
{
    public static SimplifiedMesh Simplify(
        IReadOnlyList<float> positions,
        IReadOnlyList<int> indices,
        IReadOnlyList<float>? textureCoordinates,
        int targetTriangles)
    {
        var vertexCount = positions.Count / 3;
        // Meshes already within budget, or without vertices, are returned as copies so callers
        // never share the input lists.
        if (indices.Count / 3 <= targetTriangles || vertexCount == 0)
            return new SimplifiedMesh(
                positions.ToArray(),
                indices.ToArray(),
                textureCoordinates is null ? null : textureCoordinates.ToArray());

        // Bounding box for the grid.
        var minX = float.MaxValue; var minY = float.MaxValue; var minZ = float.MaxValue;
        var maxX = float.MinValue; var maxY = float.MinValue; var maxZ = float.MinValue;
        for (var v = 0; v < vertexCount; v++)
        {
            var x = positions[v * 3]; var y = positions[v * 3 + 1]; var z = positions[v * 3 + 2];
            if (x < minX) minX = x; if (x > maxX) maxX = x;
            if (y < minY) minY = y; if (y > maxY) maxY = y;
            if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
        }
        // The 1e-6 floor keeps the cell size non-zero when every vertex sits at one point.
        var extent = MathF.Max(maxX - minX, MathF.Max(maxY - minY, MathF.Max(maxZ - minZ, 1e-6f)));

        // First guess: a triangle surface holds ~2 s² cells for s grid cells per
        // axis; adapt from there with bounded passes (each pass calibrates by
        // the observed reduction).
        var resolution = Math.Max(8, (int)Math.Sqrt(targetTriangles / 2.0));
        SimplifiedMesh simplified = null!;
        for (var pass = 0; pass < 5; pass++)
        {
            simplified = Cluster(positions, indices, textureCoordinates, vertexCount,
                minX, minY, minZ, extent / resolution, resolution);
            // A result within 130% of the target is accepted; at most five passes run and each
            // shrinks the grid by a quarter, so the result may still exceed the target.
            if (simplified.Indices.Length / 3 <= targetTriangles * 1.3 || resolution <= 8)
                break;
            resolution = Math.Max(8, (int)(resolution * 0.75));
        }

        return simplified;
    }

    private static SimplifiedMesh Cluster(
        IReadOnlyList<float> positions,
        IReadOnlyList<int> indices,
        IReadOnlyList<float>? uv,
        int vertexCount,
        float minX, float minY, float minZ,
        float cell, int resolution)
    {
        // Points on the maximum face land in cell index equal to resolution, so the key uses
        // resolution + 1 per axis to stay unique.
        var stride = (long)resolution + 1;
        var remap = new int[vertexCount];
        var cellOf = new Dictionary<long, int>();
        // Per-cluster representative: summed position, count, and the first
        // original vertex it covers (its UV is inherited).
        var sumX = new List<double>(); var sumY = new List<double>(); var sumZ = new List<double>();
        var counts = new List<int>(); var representative = new List<int>();

        for (var v = 0; v < vertexCount; v++)
        {
            var x = positions[v * 3]; var y = positions[v * 3 + 1]; var z = positions[v * 3 + 2];
            var gx = (long)((x - minX) / cell); var gy = (long)((y - minY) / cell); var gz = (long)((z - minZ) / cell);
            var key = (gx * stride + gy) * stride + gz;
            if (!cellOf.TryGetValue(key, out var cluster))
            {
                cluster = sumX.Count;
                cellOf[key] = cluster;
                // The first vertex seen in a cell becomes its representative, so the merged vertex
                // inherits that vertex's texture coordinate rather than an average.
                sumX.Add(0); sumY.Add(0); sumZ.Add(0); counts.Add(0); representative.Add(v);
            }
            sumX[cluster] = sumX[cluster] + x;
            sumY[cluster] = sumY[cluster] + y;
            sumZ[cluster] = sumZ[cluster] + z;
            counts[cluster]++;
            remap[v] = cluster;
        }

        var simplePositions = new float[sumX.Count * 3];
        var simpleUv = uv is null ? null : new float[sumX.Count * 2];
        for (var c = 0; c < sumX.Count; c++)
        {
            simplePositions[c * 3] = (float)(sumX[c] / counts[c]);
            simplePositions[c * 3 + 1] = (float)(sumY[c] / counts[c]);
            simplePositions[c * 3 + 2] = (float)(sumZ[c] / counts[c]);
            if (simpleUv is not null)
            {
                simpleUv[c * 2] = uv![representative[c] * 2];
                simpleUv[c * 2 + 1] = uv[representative[c] * 2 + 1];
            }
        }

        // Capacity is only a guess at the reduced index count; the list grows as needed.
        var simpleIndices = new List<int>(indices.Count / 4);
        for (var i = 0; i + 2 < indices.Count; i += 3)
        {
            var ia = indices[i]; var ib = indices[i + 1]; var ic = indices[i + 2];
            if ((uint)ia >= (uint)vertexCount || (uint)ib >= (uint)vertexCount || (uint)ic >= (uint)vertexCount)
                continue;
            var a = remap[ia]; var b = remap[ib]; var c = remap[ic];
            // Triangles with two corners in one cluster collapse to a line or point and are
            // dropped; identical triangles from different originals are kept.
            if (a != b && b != c && a != c)
            {
                simpleIndices.Add(a);
                simpleIndices.Add(b);
                simpleIndices.Add(c);
            }
        }

        return new SimplifiedMesh(simplePositions, simpleIndices.ToArray(), simpleUv);
    }
}
