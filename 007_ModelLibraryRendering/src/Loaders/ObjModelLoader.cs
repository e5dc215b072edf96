/*
 * Parses Wavefront OBJ text one line at a time, collecting "v" positions and "vn" normals and
 * turning each "f" face into fan triangles as soon as it is read. A face can therefore only use
 * vertices and normals declared above it. Every triangle corner becomes its own output vertex, so
 * the index list is simply 0, 1, 2, 3 and so on. Coordinates pass through unscaled and without
 * axis changes. Cancellation or fewer than one triangle yields empty geometry.
 */
using System.Globalization;
using System.Numerics;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
///     Loads Wavefront OBJ geometry, one of the advertised import formats.
/// </summary>
public sealed class ObjModelLoader : IModelLoader
{
    /// <summary>
    /// Matching is by file extension only; the contents are not inspected.
    /// </summary>
    public bool CanLoad(string path) => Path.GetExtension(path).Equals(".obj", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// As with the glTF loader, the task always starts; the token is polled while lines are read.
    /// </summary>
    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => Load(path, cancellationToken), CancellationToken.None);

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The OBJ file no longer exists.", path);
        }

        var positions = new List<Vector3>();
        var sourceNormals = new List<Vector3>();
        var vertices = new List<float>();
        var outputNormals = new List<float>();
        var indices = new List<int>();

        using var reader = new StreamReader(path);
        string? line;
        var lineNumber = 0;
        while ((line = reader.ReadLine()) != null)
        {
            // The mask tests cancellation once every 16384 lines. Cancelling returns empty
            // geometry rather than throwing.
            if ((++lineNumber & 0x3FFF) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of spaces and tabs.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first token starts with '#' are skipped. Directives
            // other than v, vn and f are ignored by the switch.
            if (parts.Length == 0 || parts[0].StartsWith('#'))
            {
                continue;
            }

            switch (parts[0])
            {
                case "v":
                    // Only the first three numbers are used; extra values such as a w component
                    // are ignored. An unparsable line adds nothing.
                    if (parts.Length >= 4 && TryParseVector3(parts, 1, out var position))
                    {
                        positions.Add(position);
                    }

                    break;
                case "vn":
                    if (parts.Length >= 4 && TryParseVector3(parts, 1, out var normal))
                    {
                        sourceNormals.Add(normal);
                    }

                    break;
                case "f":
                    // At least three corner tokens are needed to form a triangle.
                    if (parts.Length >= 4)
                    {
                        AppendFace(parts, positions, sourceNormals, vertices, outputNormals, indices);
                    }

                    break;
            }
        }

        // Fewer than nine floats means not even one triangle was produced.
        return vertices.Count < 3 * 3 ? EmptyGeometry() : new ModelGeometry(vertices, indices, outputNormals);
    }

    /// <summary>
    /// Resolves every corner first and emits triangles only if all of them are valid, so a bad
    /// corner drops the whole face.
    /// </summary>
    private static void AppendFace(string[] parts, List<Vector3> positions, List<Vector3> normals,
        List<float> vertices, List<float> outputNormals,
        List<int> indices)
    {
        var corners = parts.Length - 1;

        // Faces may have more than three corners; triangulate as a fan around the first corner.
        var cornerPositions = new Vector3[corners];
        // null marks a corner with no usable normal, so the face normal can fill it later.
        var cornerNormals = new Vector3?[corners];

        for (var c = 0; c < corners; c++)
        {
            // Negative indices resolve against the counts read so far, which is why the lists'
            // current sizes are passed.
            if (!TryParseFaceVertex(parts[c + 1], positions.Count, normals.Count,
                    out var positionIndex, out var normalIndex))
            {
                return;
            }

            if (positionIndex < 0 || positionIndex >= positions.Count)
            {
                return;
            }

            cornerPositions[c] = positions[positionIndex];

            // normalIndex stays -1 when the token has no normal field or an unparsable one.
            cornerNormals[c] = normalIndex >= 0 && normalIndex < normals.Count ? normals[normalIndex] : null;
        }

        // Fan example: a quad with corners 0, 1, 2, 3 gives triangles (0, 1, 2) and (0, 2, 3).
        for (var c = 1; c + 1 < corners; c++)
        {
            var p0 = cornerPositions[0];
            var p1 = cornerPositions[c];
            var p2 = cornerPositions[c + 1];

            // Corners for which the file stores no normal fall back to the face normal.
            var fallback = ComputeFaceNormal(p0, p1, p2);

            var n0 = cornerNormals[0] ?? fallback;
            var n1 = cornerNormals[c] ?? fallback;
            var n2 = cornerNormals[c + 1] ?? fallback;

            // Every triangle appends three new vertices, so its indices are always the next three
            // vertex numbers.
            var baseVertex = vertices.Count / 3;
            AppendCorner(vertices, outputNormals, p0, n0);
            AppendCorner(vertices, outputNormals, p1, n1);
            AppendCorner(vertices, outputNormals, p2, n2);

            indices.Add(baseVertex);
            indices.Add(baseVertex + 1);
            indices.Add(baseVertex + 2);
        }
    }

    private static void AppendCorner(List<float> vertices, List<float> normals, Vector3 position, Vector3 normal)
    {
        vertices.Add(position.X);
        vertices.Add(position.Y);
        vertices.Add(position.Z);
        normals.Add(normal.X);
        normals.Add(normal.Y);
        normals.Add(normal.Z);
    }

    private static Vector3 ComputeFaceNormal(Vector3 p0, Vector3 p1, Vector3 p2)
    {
        var cross = Vector3.Cross(p1 - p0, p2 - p0);
        return cross.LengthSquared() > 1e-12f ? Vector3.Normalize(cross) : Vector3.Zero;
    }

    private static bool TryParseFaceVertex(string token, int positionCount, int normalCount, out int positionIndex,
        out int normalIndex)
    {
        positionIndex = normalIndex = -1;
        // Accepts "v", "v/vt", "v//vn" and "v/vt/vn". The texture field at position 1 is never
        // read.
        var fields = token.Split('/');
        if (fields.Length == 0 || !TryParseIndex(fields[0], positionCount, out positionIndex))
        {
            return false;
        }

        if (fields.Length >= 3 && fields[2].Length > 0)
        {
            // The result is ignored, so a bad normal index leaves normalIndex at -1 and the corner
            // falls back to the face normal.
            TryParseIndex(fields[2], normalCount, out normalIndex);
        }

        return true;
    }

    /// <summary>Resolves a 1-based OBJ index, where negative values count from the end.</summary>
    private static bool TryParseIndex(string text, int count, out int index)
    {
        index = -1;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
        {
            return false;
        }

        // Example with count 10: 1 maps to 0 and -1 maps to 9. A 0 maps to 10, which the range
        // checks in AppendFace reject.
        index = raw > 0 ? raw - 1 : count + raw;
        return true;
    }

    private static bool TryParseVector3(string[] parts, int offset, out Vector3 result)
    {
        result = Vector3.Zero;
        // Invariant culture makes "1.5" parse the same on every machine locale.
        if (!float.TryParse(parts[offset], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[offset + 1], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var y)
            || !float.TryParse(parts[offset + 2], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var z))
        {
            return false;
        }

        result = new Vector3(x, y, z);
        return true;
    }

    private static ModelGeometry EmptyGeometry() =>
        new(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<float>());
}
