/*
 * Scans a flat x,y,z float list for per-axis minimum and maximum, seeding from the first vertex;
 * SizeX and SizeY are the extents on those two axes.
 */
namespace ModelLibrary.Rendering.Scene;

/// <summary>Axis-aligned vertex bounds of a mesh, used for initial camera framing.</summary>
public readonly record struct ModelBounds(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ)
{
    public float SizeX => MaxX - MinX;
    public float SizeY => MaxY - MinY;

    public static ModelBounds FromVertices(IReadOnlyList<float> vertices)
    {
        // Fewer than one full vertex returns default, so every bound and size is zero.
        if (vertices.Count < 3) return default;
        var minX = vertices[0]; var maxX = vertices[0];
        var minY = vertices[1]; var maxY = vertices[1];
        var minZ = vertices[2]; var maxZ = vertices[2];
        // Starts at the second vertex; a trailing group of one or two floats is skipped, for
        // example seven floats give two vertices.
        for (var i = 3; i + 2 < vertices.Count; i += 3)
        {
            minX = Math.Min(minX, vertices[i]); maxX = Math.Max(maxX, vertices[i]);
            minY = Math.Min(minY, vertices[i + 1]); maxY = Math.Max(maxY, vertices[i + 1]);
            minZ = Math.Min(minZ, vertices[i + 2]); maxZ = Math.Max(maxZ, vertices[i + 2]);
        }
        return new ModelBounds(minX, minY, minZ, maxX, maxY, maxZ);
    }
}
