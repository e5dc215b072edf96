/*
 * Reads a PLY mesh from disk and turns it into flat lists of triangle positions, normals and
 * indices. Load opens the file and calls ReadHeader, which reads the header a byte at a time so
 * the stream ends up exactly at the first body byte. ReadAscii or ReadBinaryLittleEndian then
 * reads the vertex rows and, straight after them, the face rows. Each face's first list property
 * is fan-triangulated by AppendTriangleFan, which writes three fresh corners per triangle. A
 * missing vertex or face element, missing x/y/z, cancellation, or a result with no triangle all
 * yield EmptyGeometry instead of an exception.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Numerics;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
/// Loader for Stanford PLY (Polygon File Format) mesh files (.ply, ASCII and
/// binary little-endian). Face sizes other than three corners are fan-triangulated.
/// Missing vertex normals are computed per face. Colors, texture coordinates and
/// big-endian files are not supported.
/// </summary>
public sealed class PlyModelLoader : IModelLoader
{
    /// <summary>
    /// Only these two encodings get past ReadHeader; a big-endian or unknown format line throws
    /// there.
    /// </summary>
    private enum PlyFormat { Ascii, BinaryLittleEndian }

    /// <summary>
    /// For a scalar, CountType is empty and ValueType is its type; for a list, CountType is the
    /// type of the leading count and ValueType the type of each entry.
    /// </summary>
    private sealed record PlyProperty(string Name, bool IsList, string CountType, string ValueType);

    /// <summary>
    /// Properties stay in header order, because that order is both the token order of an ASCII row
    /// and the read order of a binary row.
    /// </summary>
    private sealed record PlyElement(string Name, int Count, List<PlyProperty> Properties);

    /// <inheritdoc />
    public bool CanLoad(string path) =>
        Path.GetExtension(path).Equals(".ply", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => Load(path, cancellationToken));

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The PLY file no longer exists.", path);
        }

        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1 << 16,
            FileOptions.SequentialScan);
        (PlyFormat format, List<PlyElement> elements) = ReadHeader(stream);

        // If several elements share a name, the first one declared in the header is used.
        PlyElement? vertexElement = elements.FirstOrDefault(e => e.Name == "vertex");
        PlyElement? faceElement = elements.FirstOrDefault(e => e.Name == "face");
        // A file without both elements is treated as an empty model rather than an error.
        if (vertexElement is null || faceElement is null)
        {
            return EmptyGeometry();
        }

        // ReadHeader only ever yields Ascii or BinaryLittleEndian, so the default arm means binary
        // little-endian.
        return format switch
        {
            PlyFormat.Ascii => ReadAscii(stream, vertexElement, faceElement, cancellationToken),
            _ => ReadBinaryLittleEndian(stream, vertexElement, faceElement, cancellationToken),
        };
    }

    /// <summary>
    /// Reading raw bytes rather than going through a buffered text reader keeps the stream from
    /// reading past end_header, which the binary body reader depends on.
    /// </summary>
    private static (PlyFormat Format, List<PlyElement> Elements) ReadHeader(Stream stream)
    {
        // The first line must be exactly "ply" after trimming; an empty file gives null and fails
        // here too.
        if (ReadRawLine(stream)?.Trim() != "ply")
        {
            throw new InvalidDataException("Not a PLY file.");
        }

        PlyFormat? format = null;
        List<PlyElement> elements = [];
        PlyElement? currentElement = null;
        string? line;
        while ((line = ReadRawLine(stream)) is not null)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // A null separator array splits on any whitespace, and empty entries are dropped, so
            // repeated spaces and tabs do no harm.
            string[] tokens = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Keywords not matched here, such as comment or obj_info lines, fall through and are
            // ignored.
            switch (tokens[0])
            {
                case "format":
                    // A format line that is too short is skipped, so format stays null and
                    // end_header throws unless another format line follows.
                    if (tokens.Length < 2)
                    {
                        continue;
                    }

                    // A later format line replaces an earlier one.
                    format = tokens[1] switch
                    {
                        "ascii" => PlyFormat.Ascii,
                        "binary_little_endian" => PlyFormat.BinaryLittleEndian,
                        "binary_big_endian" => throw new InvalidDataException(
                            "Big-endian PLY files are not supported."),
                        _ => throw new InvalidDataException($"Unsupported PLY format '{tokens[1]}'."),
                    };
                    break;
                case "element":
                    if (tokens.Length < 3)
                    {
                        continue;
                    }

                    // For "element vertex 8" the count is 8; a count that is not a number or is
                    // negative throws.
                    if (!int.TryParse(tokens[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ||
                        count < 0)
                    {
                        throw new InvalidDataException("PLY element has an invalid count.");
                    }

                    currentElement = new PlyElement(tokens[1], count, []);
                    elements.Add(currentElement);
                    break;
                case "property":
                    // A property always belongs to the most recent element; a property line before
                    // any element is dropped.
                    if (currentElement is null || tokens.Length < 3)
                    {
                        continue;
                    }

                    // For "property list uchar int vertex_indices", tokens[2] is the count type,
                    // tokens[3] the entry type and tokens[4] the name; a list line with fewer than
                    // five tokens is dropped.
                    if (tokens[1] == "list" && tokens.Length >= 5)
                    {
                        currentElement.Properties.Add(new PlyProperty(tokens[4], true, tokens[2], tokens[3]));
                    }
                    else if (tokens[1] != "list")
                    {
                        // For "property float x", tokens[1] is the type and tokens[2] the name.
                        currentElement.Properties.Add(new PlyProperty(tokens[2], false, "", tokens[1]));
                    }

                    break;
                case "end_header":
                    // end_header ends the header; a format line must have been seen by then.
                    return format is null
                        ? throw new InvalidDataException("PLY file has no format line.")
                        : (format.Value, elements);
            }
        }

        throw new InvalidDataException("PLY file is missing its end_header line.");
    }

    private static ModelGeometry ReadAscii(
        Stream stream,
        PlyElement vertexElement,
        PlyElement faceElement,
        CancellationToken cancellationToken)
    {
        int xIndex = IndexOf(vertexElement, "x");
        int yIndex = IndexOf(vertexElement, "y");
        int zIndex = IndexOf(vertexElement, "z");
        // Positions are required; without all three coordinates nothing can be built.
        if (xIndex < 0 || yIndex < 0 || zIndex < 0)
        {
            return EmptyGeometry();
        }

        int nxIndex = IndexOf(vertexElement, "nx");
        int nyIndex = IndexOf(vertexElement, "ny");
        int nzIndex = IndexOf(vertexElement, "nz");
        // File normals are used only when all three components exist; otherwise AppendTriangleFan
        // computes per-face normals.
        bool hasNormals = nxIndex >= 0 && nyIndex >= 0 && nzIndex >= 0;

        int capacity = CapacityFor(stream, vertexElement.Count);
        List<Vector3> positions = new(capacity);
        List<Vector3>? fileNormals = hasNormals ? new List<Vector3>(capacity) : null;
        for (int vertex = 0; vertex < vertexElement.Count; vertex++)
        {
            // Masking with 0xFFF checks cancellation on rows 0, 4096, 8192 and so on, which keeps
            // the check cheap; cancelling returns an empty model rather than throwing.
            if ((vertex & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            string? line = ReadRawLine(stream);
            if (line is null)
            {
                throw new InvalidDataException("PLY file ends before all vertices were read.");
            }

            string[] tokens = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A row needs at least one token per declared property, because property indexes are
            // used directly as token indexes.
            if (tokens.Length < vertexElement.Properties.Count)
            {
                throw new InvalidDataException("Malformed PLY vertex line.");
            }

            // A coordinate that cannot be parsed becomes 0 instead of stopping the load.
            positions.Add(new Vector3(
                ParseFloat(tokens[xIndex]),
                ParseFloat(tokens[yIndex]),
                ParseFloat(tokens[zIndex])));
            fileNormals?.Add(new Vector3(
                ParseFloat(tokens[nxIndex]),
                ParseFloat(tokens[nyIndex]),
                ParseFloat(tokens[nzIndex])));
        }

        // Without a list property no face can yield corner indices, so the result would have no
        // triangles.
        if (!faceElement.Properties.Any(p => p.IsList))
        {
            return EmptyGeometry();
        }

        List<float> vertices = [];
        List<float> normals = [];
        List<int> indices = [];
        for (int face = 0; face < faceElement.Count; face++)
        {
            if ((face & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            string? line = ReadRawLine(stream);
            if (line is null)
            {
                throw new InvalidDataException("PLY file ends before all faces were read.");
            }

            string[] tokens = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // tokenIndex walks the row in property order: each scalar takes one token, and each
            // list takes its count plus that many entries.
            int tokenIndex = 0;
            int[]? corners = null;
            bool valid = true;
            foreach (PlyProperty property in faceElement.Properties)
            {
                if (property.IsList)
                {
                    // The count must fit in the tokens left on the row; in "3 0 1 2" the count 3
                    // leaves three tokens, which passes.
                    if (tokenIndex >= tokens.Length ||
                        !int.TryParse(tokens[tokenIndex++], NumberStyles.Integer, CultureInfo.InvariantCulture, out int listCount) ||
                        listCount < 0 || listCount > tokens.Length - tokenIndex)
                    {
                        valid = false;
                        break;
                    }

                    int[] listValues = new int[listCount];
                    for (int i = 0; i < listCount; i++)
                    {
                        // Each entry must name a vertex that was already read, so the later
                        // positions[...] lookups stay in range.
                        if (tokenIndex >= tokens.Length ||
                            !int.TryParse(tokens[tokenIndex++], NumberStyles.Integer, CultureInfo.InvariantCulture, out listValues[i]) ||
                            listValues[i] < 0 || listValues[i] >= positions.Count)
                        {
                            valid = false;
                            break;
                        }
                    }

                    if (!valid)
                    {
                        break;
                    }

                    // Only the first list supplies corners, but any later list is still parsed,
                    // and a bad one marks the face invalid.
                    corners ??= listValues;
                    continue;
                }

                tokenIndex++;
            }

            // Faces that are invalid or have fewer than three corners are skipped silently.
            if (valid && corners is { Length: >= 3 })
            {
                AppendTriangleFan(corners, positions, fileNormals, vertices, normals, indices);
            }
        }

        // Nine floats are one triangle (three corners of x, y, z), so anything less counts as
        // empty.
        return vertices.Count < 9 ? EmptyGeometry() : new ModelGeometry(vertices, indices, normals);
    }

    private static ModelGeometry ReadBinaryLittleEndian(
        Stream stream,
        PlyElement vertexElement,
        PlyElement faceElement,
        CancellationToken cancellationToken)
    {
        int xIndex = IndexOf(vertexElement, "x");
        int yIndex = IndexOf(vertexElement, "y");
        int zIndex = IndexOf(vertexElement, "z");
        if (xIndex < 0 || yIndex < 0 || zIndex < 0)
        {
            return EmptyGeometry();
        }

        int nxIndex = IndexOf(vertexElement, "nx");
        int nyIndex = IndexOf(vertexElement, "ny");
        int nzIndex = IndexOf(vertexElement, "nz");
        bool hasNormals = nxIndex >= 0 && nyIndex >= 0 && nzIndex >= 0;

        using BinaryReader reader = new(stream, System.Text.Encoding.ASCII, leaveOpen: true);

        int capacity = CapacityFor(stream, vertexElement.Count);
        List<Vector3> positions = new(capacity);
        List<Vector3>? fileNormals = hasNormals ? new List<Vector3>(capacity) : null;
        for (int vertex = 0; vertex < vertexElement.Count; vertex++)
        {
            if ((vertex & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            // Every vertex property is read, even unused ones, so the reader stays lined up with
            // the next row.
            double[] values = new double[vertexElement.Properties.Count];
            for (int i = 0; i < vertexElement.Properties.Count; i++)
            {
                values[i] = ReadScalar(reader, vertexElement.Properties[i].ValueType);
            }

            // Values are read as double and narrowed to float here.
            positions.Add(new Vector3((float)values[xIndex], (float)values[yIndex], (float)values[zIndex]));
            if (hasNormals)
            {
                fileNormals!.Add(new Vector3((float)values[nxIndex], (float)values[nyIndex], (float)values[nzIndex]));
            }
        }

        if (!faceElement.Properties.Any(p => p.IsList))
        {
            return EmptyGeometry();
        }

        List<float> vertices = [];
        List<float> normals = [];
        List<int> indices = [];
        for (int face = 0; face < faceElement.Count; face++)
        {
            if ((face & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
            {
                return EmptyGeometry();
            }

            int[]? corners = null;
            foreach (PlyProperty property in faceElement.Properties)
            {
                if (property.IsList)
                {
                    // The count is read as its declared type and cast to int.
                    int listCount = (int)ReadScalar(reader, property.CountType);
                    // Each list entry takes at least one byte, so a count larger than the bytes
                    // left cannot be valid; this stops a corrupt count from forcing a huge
                    // allocation, but it can only be checked on a seekable stream.
                    if (listCount < 0 || (stream.CanSeek && listCount > stream.Length - stream.Position))
                    {
                        throw new InvalidDataException("Malformed PLY face list.");
                    }

                    int[] listValues = new int[listCount];
                    for (int i = 0; i < listCount; i++)
                    {
                        listValues[i] = (int)ReadScalar(reader, property.ValueType);
                    }

                    corners ??= listValues;
                    continue;
                }

                // Scalar face properties are read and thrown away so the next property or face
                // starts at the right byte.
                _ = ReadScalar(reader, property.ValueType);
            }

            // Unlike a malformed count, which throws, a face with too few corners or an
            // out-of-range index is skipped, because its bytes have already been read in full.
            if (corners is not { Length: >= 3 } || corners.Any(index => index < 0 || index >= positions.Count))
            {
                continue;
            }

            AppendTriangleFan(corners, positions, fileNormals, vertices, normals, indices);
        }

        return vertices.Count < 9 ? EmptyGeometry() : new ModelGeometry(vertices, indices, normals);
    }

    /// <summary>
    /// Corners [a, b, c, d] become triangles (a, b, c) and (a, c, d); n corners give n - 2
    /// triangles, and fewer than three give none.
    /// </summary>
    private static void AppendTriangleFan(
        int[] cornerIndices,
        List<Vector3> positions,
        List<Vector3>? vertexNormals,
        List<float> vertices,
        List<float> normals,
        List<int> indices)
    {
        for (int i = 1; i + 1 < cornerIndices.Length; i++)
        {
            int ia = cornerIndices[0];
            int ib = cornerIndices[i];
            int ic = cornerIndices[i + 1];

            Vector3 p0 = positions[ia];
            Vector3 p1 = positions[ib];
            Vector3 p2 = positions[ic];
            // The face normal is computed only when the file has no normals; otherwise the Zero
            // here is never used, because the per-vertex normal always wins the ?? below.
            Vector3 faceNormal = vertexNormals is null
                ? ComputeFaceNormal(p0, p1, p2)
                : Vector3.Zero;

            // This is the index of the first new corner; corners are appended fresh for every
            // triangle, so shared vertices are repeated and the indices simply run 0, 1, 2, 3, ...
            int vertexCount = vertices.Count / 3;
            AppendCorner(vertices, normals, p0, vertexNormals?[ia] ?? faceNormal);
            AppendCorner(vertices, normals, p1, vertexNormals?[ib] ?? faceNormal);
            AppendCorner(vertices, normals, p2, vertexNormals?[ic] ?? faceNormal);

            indices.Add(vertexCount);
            indices.Add(vertexCount + 1);
            indices.Add(vertexCount + 2);
        }
    }

    /// <summary>
    /// Writing a position and its normal together keeps both lists the same length, three floats
    /// per corner.
    /// </summary>
    private static void AppendCorner(List<float> vertices, List<float> normals, Vector3 position, Vector3 normal)
    {
        vertices.Add(position.X);
        vertices.Add(position.Y);
        vertices.Add(position.Z);
        normals.Add(normal.X);
        normals.Add(normal.Y);
        normals.Add(normal.Z);
    }

    /// <summary>
    /// Uses the right-hand rule: for p0 = (0,0,0), p1 = (1,0,0) and p2 = (0,1,0) the cross product
    /// is (0,0,1), already unit length; a degenerate triangle whose squared cross length is at most
    /// 1e-12 gets a zero normal instead of a NaN from normalizing.
    /// </summary>
    private static Vector3 ComputeFaceNormal(Vector3 p0, Vector3 p1, Vector3 p2)
    {
        Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
        return cross.LengthSquared() > 1e-12f ? Vector3.Normalize(cross) : Vector3.Zero;
    }

    /// <summary>
    /// Both the classic and the sized PLY type names are accepted; double can hold every value of
    /// these types exactly, and an unknown type name throws.
    /// </summary>
    private static double ReadScalar(BinaryReader reader, string type) => type switch
    {
        "char" or "int8" => reader.ReadSByte(),
        "uchar" or "uint8" => reader.ReadByte(),
        "short" or "int16" => reader.ReadInt16(),
        "ushort" or "uint16" => reader.ReadUInt16(),
        "int32" or "int" => reader.ReadInt32(),
        "uint" or "uint32" => reader.ReadUInt32(),
        "float" or "float32" => reader.ReadSingle(),
        "double" or "float64" => reader.ReadDouble(),
        _ => throw new InvalidDataException($"Unsupported PLY property type '{type}'."),
    };

    /// <summary>
    /// Each vertex takes at least one byte, so preallocation is capped by the bytes left; a header
    /// claiming a billion vertices with 1000 bytes left gives a capacity of 1000, and a
    /// non-seekable stream gives 0, letting the list grow as needed.
    /// </summary>
    private static int CapacityFor(Stream stream, int count) =>
        stream.CanSeek ? (int)Math.Min(count, Math.Max(0L, stream.Length - stream.Position)) : 0;

    /// <summary>
    /// The result is the position among all properties, list ones included, but only a scalar with
    /// that name can match; it is -1 when there is none.
    /// </summary>
    private static int IndexOf(PlyElement element, string propertyName) =>
        element.Properties.FindIndex(p => !p.IsList && p.Name == propertyName);

    /// <summary>
    /// Text that cannot be parsed quietly becomes 0.
    /// </summary>
    private static float ParseFloat(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;

    /// <summary>
    /// Returns null only at end of stream with nothing read; a blank line gives "", carriage
    /// returns are dropped, and a last line with no newline is still returned.
    /// </summary>
    private static string? ReadRawLine(Stream stream)
    {
        List<byte> line = [];
        int b;
        bool readAny = false;
        while ((b = stream.ReadByte()) != -1)
        {
            readAny = true;
            if (b == '\n')
            {
                break;
            }

            if (b != '\r')
            {
                line.Add((byte)b);
            }
        }

        return readAny ? System.Text.Encoding.ASCII.GetString(line.ToArray()) : null;
    }

    /// <summary>
    /// Empty position, index and normal lists stand for "nothing loaded".
    /// </summary>
    private static ModelGeometry EmptyGeometry() => new([], [], []);
}
