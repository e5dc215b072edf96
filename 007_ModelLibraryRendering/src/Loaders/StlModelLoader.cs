/*
 * Reads STL mesh files, binary or ASCII, into ModelGeometry lists of positions, per-vertex normals
 * and triangle indices. LoadAsync runs Load on the thread pool. Load opens the file once, lets
 * LooksBinary inspect the 84-byte binary header, rewinds, and hands the same stream to ReadBinary
 * or ReadAscii. Both readers give each triangle three unshared vertices that carry the facet
 * normal, so indices simply count up from zero. Cancellation is polled every 16,384 triangles or
 * lines and yields empty geometry instead of an exception.
 */
using System.Globalization;
using System.Text;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

public sealed class StlModelLoader : IModelLoader
{
    /// <summary>
    /// Decides by extension alone; the file's content is only inspected later, by LooksBinary.
    /// </summary>
    public bool CanLoad(string path) =>
        Path.GetExtension(path).Equals(".stl", StringComparison.OrdinalIgnoreCase);

    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => Load(path, cancellationToken));

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The STL file no longer exists.", path);
        }

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            64 * 1024,
            FileOptions.SequentialScan);

        if (LooksBinary(stream, out var triangleCount))
        {
            // LooksBinary leaves the position moved, so both branches rewind before reading.
            stream.Position = 0;
            return ReadBinary(stream, triangleCount, cancellationToken);
        }

        stream.Position = 0;
        return ReadAscii(stream, cancellationToken);
    }

    private static bool LooksBinary(Stream stream, out uint triangleCount)
    {
        triangleCount = 0;
        // A file shorter than the 80-byte header plus the 4-byte count cannot be binary.
        if (stream.Length < 84)
        {
            return false;
        }

        using var binary = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        stream.Position = 80;
        triangleCount = binary.ReadUInt32();
        // Each binary triangle takes 50 bytes, twelve floats plus a two-byte attribute, so 2
        // triangles need 84 + 100 = 184 bytes; long arithmetic keeps large counts from
        // overflowing.
        var expectedLength = 84L + triangleCount * 50L;
        stream.Position = 0;
        var header = Encoding.ASCII.GetString(binary.ReadBytes(5));
        // A file starting with "solid" counts as binary only when its length matches exactly,
        // while other headers allow trailing bytes. The cap keeps triangleCount * 9 at most
        // 2,147,483,646, inside int range for ReadBinary's list capacities.
        return triangleCount > 0
            && triangleCount <= 238_609_294
            && expectedLength <= stream.Length
            && (!header.Equals("solid", StringComparison.OrdinalIgnoreCase) || expectedLength == stream.Length);
    }

    private static ModelGeometry ReadBinary(
        Stream stream,
        uint triangleCount,
        CancellationToken cancellationToken)
    {
        using var binary = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        binary.ReadBytes(80);
        binary.ReadUInt32();
        var positions = new List<float>(checked((int)triangleCount * 9));
        var normals = new List<float>(checked((int)triangleCount * 9));
        var indices = new List<int>(checked((int)triangleCount * 3));

        for (uint triangle = 0; triangle < triangleCount; triangle++)
        {
            if ((triangle & 0x3fff) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            var nx = binary.ReadSingle();
            var ny = binary.ReadSingle();
            var nz = binary.ReadSingle();
            // Vertices are never shared, so this triangle's first index is the number of vertices
            // stored so far; after two triangles it is 6.
            var vertexStart = positions.Count / 3;
            for (var vertex = 0; vertex < 3; vertex++)
            {
                positions.Add(binary.ReadSingle());
                positions.Add(binary.ReadSingle());
                positions.Add(binary.ReadSingle());
                normals.Add(nx);
                normals.Add(ny);
                normals.Add(nz);
                indices.Add(vertexStart + vertex);
            }

            // Discards the two-byte attribute so the reader lands on the next triangle record.
            binary.ReadUInt16();
        }

        return new ModelGeometry(positions, indices, normals);
    }

    private static ModelGeometry ReadAscii(Stream stream, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, bufferSize: 64 * 1024, leaveOpen: true);
        var positions = new List<float>();
        var normals = new List<float>();
        var indices = new List<int>();
        var normal = new float[3];
        string? line;
        var lineNumber = 0;

        while ((line = reader.ReadLine()) is not null)
        {
            if ((++lineNumber & 0x3fff) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            // Splitting on a null char array splits on any whitespace, so indentation and repeated
            // spaces are ignored.
            var parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            // A facet line whose normal fails to parse falls through and is then ignored, so the
            // previous normal stays in place.
            if (parts.Length >= 5 &&
                parts[0].Equals("facet", StringComparison.OrdinalIgnoreCase) &&
                parts[1].Equals("normal", StringComparison.OrdinalIgnoreCase) &&
                TryParseVector(parts, 2, normal))
            {
                continue;
            }

            if (parts.Length >= 4 && parts[0].Equals("vertex", StringComparison.OrdinalIgnoreCase))
            {
                var vertex = new float[3];
                if (TryParseVector(parts, 1, vertex))
                {
                    positions.AddRange(vertex);
                    normals.AddRange(normal);
                    indices.Add(indices.Count);
                }
            }
        }

        // Whole triangles need a multiple of nine floats, so a skipped vertex line or a truncated
        // facet yields empty geometry rather than misaligned triangles.
        return positions.Count == 0 || positions.Count % 9 != 0
            ? new ModelGeometry([], [], [])
            : new ModelGeometry(positions, indices, normals);
    }

    private static ModelGeometry EmptyGeometry() => new([], [], []);

    /// <summary>
    /// Callers check the part count first, so three entries always exist from offset onward.
    /// </summary>
    private static bool TryParseVector(string[] parts, int offset, float[] destination)
    {
        // Parsed apart first, so a bad component leaves the destination as it was.
        var parsed = new float[3];
        for (var index = 0; index < 3; index++)
        {
            if (!float.TryParse(
                    parts[offset + index],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out parsed[index]))
            {
                return false;
            }
        }
        parsed.CopyTo(destination, 0);
        return true;
    }
}
