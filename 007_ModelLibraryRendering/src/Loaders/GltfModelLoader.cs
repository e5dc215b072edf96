/*
 * Reads a .gltf JSON file, loads the binary buffers it references (embedded base64 data URIs, or
 * files inside the model's own folder), and hands both to GltfSceneReader. GltfSceneReader walks
 * the node tree from the active scene's roots and multiplies each node's local transform onto its
 * parent's world transform. It bakes every triangle primitive it reaches into one shared set of
 * flat position, normal and index lists. MeshContext turns accessor indices into numbers by
 * following accessor, then bufferView, then buffer. Positions and normals get their final axis
 * swap, and positions their metre-to-millimetre scale, only as they are appended.
 */
using System.Numerics;
using System.Text.Json;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>Loads glTF 2.0 models, flattening the node hierarchy into one triangle soup.</summary>
public sealed class GltfModelLoader : IModelLoader
{
    /// <summary>
    /// Matching is by extension alone, so only .gltf is claimed; .glb is not.
    /// </summary>
    public bool CanLoad(string path) => Path.GetExtension(path).Equals(".gltf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Task.Run gets CancellationToken.None, so the work always starts. Cancellation instead
    /// surfaces as OperationCanceledException from the per-node and per-primitive checks in the
    /// walk.
    /// </summary>
    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => Load(path, cancellationToken), CancellationToken.None);

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        // Reports a missing path as FileNotFoundException before the JSON parser sees it.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The glTF file no longer exists.", path);
        }

        // Disposing the document invalidates every JsonElement taken from it. BuildGeometry copies
        // everything it needs into plain lists before Load returns.
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        // The array position of each buffer is the number that bufferViews use in their "buffer"
        // property, so the order must match the JSON.
        var buffers = ResolveBuffers(root, path);
        return GltfSceneReader.BuildGeometry(root, buffers, cancellationToken);
    }

    /// <summary>Resolves the buffer blobs referenced by the glTF JSON, from external or data URIs.</summary>
    private static byte[][] ResolveBuffers(JsonElement root, string gltfPath)
    {
        // A slot stays null when its buffer has no uri, when a data URI has no comma, or when the
        // file is missing or outside the model folder. Accessors on a null buffer later read as
        // zeros.
        var buffersArr = GltfSceneReader.ToArray(root, "buffers");
        var result = new byte[buffersArr.Length][];
        for (var i = 0; i < buffersArr.Length; i++)
        {
            if (buffersArr[i].TryGetProperty("uri", out var uriProp))
            {
                var uri = uriProp.GetString() ?? "";
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first comma is taken as the base64 payload. Invalid
                    // base64 makes Convert.FromBase64String throw FormatException, which aborts
                    // the whole load.
                    var commaIndex = uri.IndexOf(',');
                    result[i] = commaIndex < 0 ? null : Convert.FromBase64String(uri[(commaIndex + 1)..]);
                }
                else
                {
                    // Percent escapes in the URI are undone, so a name written as my%20part.bin
                    // names the file "my part.bin".
                    var buffFileName = Uri.UnescapeDataString(uri);
                    var buffFilePath = ResolveInsideFolder(Path.GetDirectoryName(gltfPath) ?? "", buffFileName);
                    result[i] = buffFilePath != null && File.Exists(buffFilePath) ? File.ReadAllBytes(buffFilePath) : null;
                }
            }
        }

        return result;
    }

    /// <summary>Combines a relative buffer name with the model's folder, returning null when it leaves that folder.</summary>
    private static string? ResolveInsideFolder(string folder, string relativeName)
    {
        // A bare file name has no directory part, so the current directory serves as the base.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        // The trailing separator keeps a sibling folder from passing the prefix test. With a base
        // of /data/models/, the path /data/models2/x.bin is rejected.
        var basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // GetFullPath collapses "..", so "../x.bin" resolves above the base and fails the test
        // below. A rooted name replaces the base in Path.Combine and passes only if it still lies
        // inside.
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativeName));
        // Windows and macOS file systems compare names case-insensitively by default, so the
        // prefix test follows suit there.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return fullPath.StartsWith(basePrefix, comparison) ? fullPath : null;
    }
}

/// <summary>Walks a parsed glTF JSON document into placed, baked triangles.</summary>
/// <remarks>
///     Supports meshes, nodes and the standard matrix/TRS transform, with non-triangle primitives
///     skipped. Animation, camera and skinning are not implemented.
/// </remarks>
internal static class GltfSceneReader
{

    /// <summary>
    /// glTF lengths are metres. This factor scales positions only; normals stay unit length.
    /// </summary>
    private const float MetersToMillimeters = 1000f;

    public static ModelGeometry BuildGeometry(JsonElement root, byte[][] buffers, CancellationToken cancellationToken)
    {
        // ToArray gives empty arrays for missing sections, so the length checks below cover both
        // absent and empty sections.
        var nodesArr = ToArray(root, "nodes");
        var meshesArr = ToArray(root, "meshes");
        var accessorsArr = ToArray(root, "accessors");
        var bufferViewsArr = ToArray(root, "bufferViews");
        // Without meshes, accessors and bufferViews no vertex can be read, so there is nothing to
        // draw.
        if (meshesArr.Length == 0 || accessorsArr.Length == 0 || bufferViewsArr.Length == 0)
        {
            return EmptyGeometry();
        }

        var vertices = new List<float>();
        var normals = new List<float>();
        var indices = new List<int>();
        // One context serves every primitive, so the accessor, bufferView and buffer arrays are
        // indexed once for the whole file.
        var context = new MeshContext(accessorsArr, bufferViewsArr, buffers);

        if (nodesArr.Length > 0)
        {
            // The set is shared across all roots. A node reached through two parents is drawn only
            // under the first, and a cycle ends at the repeat.
            var visited = new HashSet<int>();    // Defends against cyclic node references.
            // The roots come from the scene if one is usable, otherwise from nodes that no other
            // node claims as a child.
            var rootIndices = ResolveRootNodeIndices(root, nodesArr);
            foreach (var rootIndex in rootIndices)
            {
                WalkNode(nodesArr, meshesArr, context, rootIndex, Matrix4x4.Identity, vertices, normals, indices,
                    visited, cancellationToken);
            }
        }
        else
        {
            foreach (var meshEl in meshesArr)    // No node graph: draw every mesh untransformed.
            {
                AppendMesh(meshEl, context, Matrix4x4.Identity, vertices, normals, indices, cancellationToken);
            }
        }

        // vertices and normals both hold three floats per vertex in matching order. indices holds
        // three vertex numbers per triangle.
        return new ModelGeometry(vertices, indices, normals);
    }

    /// <summary>
    ///     Returns the root node indices to start the walk from: the scene's live root when declared,
    ///     otherwise every node nothing else claims as its child. Walking from the meshes' own node
    ///     parents would draw each mesh once per node using it, duplicating instanced parts.
    /// </summary>
    private static IReadOnlyList<int> ResolveRootNodeIndices(JsonElement root, JsonElement[] nodesArr)
    {
        var scenesArr = ToArray(root, "scenes");
        if (scenesArr.Length > 0)
        {
            // A missing "scene" means scene 0. An out-of-range index skips the scene path and
            // falls through to the orphan search.
            var sceneIndex = root.TryGetProperty("scene", out var sceneProp) ? sceneProp.GetInt32() : 0;
            if (sceneIndex >= 0 && sceneIndex < scenesArr.Length)
            {
                // A scene with no "nodes" also falls through to the orphan search.
                var sceneNodes = ToArray(scenesArr[sceneIndex], "nodes");
                if (sceneNodes.Length > 0)
                {
                    // Indices are not range-checked here; WalkNode ignores any that fall outside
                    // the node array.
                    return sceneNodes.Select(e => e.GetInt32()).ToArray();
                }
            }
        }

        // Example: node 0 lists children [1, 2] and node 3 has no parent, so the roots are 0 and
        // 3.
        var referencedAsChild = new HashSet<int>();
        foreach (var node in nodesArr)
        {
            foreach (var childEl in ToArray(node, "children"))
            {
                referencedAsChild.Add(childEl.GetInt32());
            }
        }

        return Enumerable.Range(0, nodesArr.Length).Where(i => !referencedAsChild.Contains(i)).ToArray();
    }

    /// <summary>
    /// Holds the file's accessors, bufferViews and buffers and reads typed accessor data out of the
    /// raw buffers.
    /// </summary>
    private sealed class MeshContext(
        JsonElement[] accessors,
        JsonElement[] bufferViews,
        byte[][] buffers
    )
    {

        /// <summary>
        /// Reads each element as three consecutive 4-byte floats, one per axis, from the accessor's
        /// position in its buffer.
        /// </summary>
        public float[] ReadVec3(int accessorIndex)
        {
            // An out-of-range accessor gives an empty array, which AppendMesh treats as a
            // primitive with no vertices.
            if (accessorIndex < 0 || accessorIndex >= accessors.Length)
            {
                return Array.Empty<float>();
            }

            var accessor = accessors[accessorIndex];
            const int componentCount = 3;
            const int elementSize = 12;    // 3 floats * 4 bytes
            // "count" is required; GetProperty throws KeyNotFoundException when it is absent.
            var count = accessor.GetProperty("count").GetInt32();
            var result = new float[count * componentCount];

            // When the accessor has no readable buffer, the zero-filled array of count × 3 floats
            // is returned as is.
            if (!TryResolveAccessorBuffer(accessor, out var data, out var baseOffset, out var stride, elementSize))
            {
                return result;
            }

            for (var i = 0; i < count; i++)
            {
                // Interleaved example: baseOffset 8 and stride 24 put element 2 at byte 8 + 2 × 24
                // = 56.
                var offset = baseOffset + i * stride;
                // Each element is bounds-checked before reading, so a short buffer throws instead
                // of returning partial data.
                if (offset + elementSize > data.Length)
                {
                    throw new InvalidDataException("glTF accessor reads past the end of its buffer.");
                }

                result[i * componentCount + 0] = BitConverter.ToSingle(data, offset + 0);
                result[i * componentCount + 1] = BitConverter.ToSingle(data, offset + 4);
                result[i * componentCount + 2] = BitConverter.ToSingle(data, offset + 8);
            }

            return result;
        }

        /// <summary>
        /// Reads triangle indices, widening 8-, 16- or 32-bit unsigned values to int.
        /// </summary>
        public int[] ReadIndices(int accessorIndex)
        {
            if (accessorIndex < 0 || accessorIndex >= accessors.Length)
            {
                return Array.Empty<int>();
            }

            var accessor = accessors[accessorIndex];
            var count = accessor.GetProperty("count").GetInt32();
            var componentType = accessor.GetProperty("componentType").GetInt32();  // UNSIGNED_BYTE / SHORT / INT
            // The element size is both the default stride and the bounds-check width. An unknown
            // component type throws before any buffer is touched.
            var elementSize = componentType switch
            {
                5121 => 1,    // u8
                5123 => 2,    // u16
                5125 => 4,    // u32
                _ => throw new InvalidDataException($"Unsupported glTF index component type {componentType}.")
            };

            var result = new int[count];
            if (!TryResolveAccessorBuffer(accessor, out var data, out var baseOffset, out var stride, elementSize))
            {
                return result;
            }

            for (var i = 0; i < count; i++)
            {
                // Example: u16 indices with baseOffset 100 and no byteStride put index 5 at 100 +
                // 5 × 2 = 110.
                var offset = baseOffset + i * stride;
                if (offset + elementSize > data.Length)
                {
                    throw new InvalidDataException("glTF accessor reads past the end of its buffer.");
                }

                // A u32 value above int.MaxValue throws OverflowException through checked instead
                // of wrapping negative.
                result[i] = componentType switch
                {
                    5121 => data[offset],
                    5123 => BitConverter.ToUInt16(data, offset),
                    _ => checked((int)BitConverter.ToUInt32(data, offset))
                };
            }

            return result;
        }

        /// <summary>
        /// Gives callers the buffer bytes, the accessor's starting byte and its stride. A false
        /// result leaves data null, and the callers then return their zero-filled arrays.
        /// </summary>
        private bool TryResolveAccessorBuffer(JsonElement accessor, out byte[] data, out int baseOffset, out int stride, int defaultElementSize)
        {
            data = null!;
            baseOffset = 0;
            // Set before any early return so every out parameter is assigned on all paths.
            stride = defaultElementSize;

            if (!accessor.TryGetProperty("bufferView", out var bufferViewProp))
            {
                return false;
            }

            var bufferViewIndex = bufferViewProp.GetInt32();
            if (bufferViewIndex < 0 || bufferViewIndex >= bufferViews.Length)
            {
                return false;
            }

            var bufferView = bufferViews[bufferViewIndex];
            var bufferIndex = bufferView.GetProperty("buffer").GetInt32();
            if (bufferIndex < 0 || bufferIndex >= buffers.Length)
            {
                return false;
            }

            data = buffers[bufferIndex];
            if (data == null)
            {
                return false;
            }

            var viewOffset = bufferView.TryGetProperty("byteOffset", out var viewOffsetProp) ? viewOffsetProp.GetInt32() : 0;
            var accessorOffset = accessor.TryGetProperty("byteOffset", out var accessorOffsetProp) ? accessorOffsetProp.GetInt32() : 0;
            // Both offsets add up. Example: a view at byte 1024 and an accessor offset of 12 start
            // reading at 1036.
            baseOffset = viewOffset + accessorOffset;

            // A missing or non-positive byteStride means tightly packed elements, one element size
            // apart.
            stride = bufferView.TryGetProperty("byteStride", out var strideProp) && strideProp.GetInt32() > 0 ? strideProp.GetInt32() : defaultElementSize;
            return true;
        }
    }

    /// <summary>
    /// Visits one node depth-first. It draws the node's mesh with the node's world transform and
    /// then recurses into its children with that transform as their parent.
    /// </summary>
    private static void WalkNode(
        JsonElement[] nodesArr,
        JsonElement[] meshesArr,
        MeshContext context,
        int nodeIndex,
        Matrix4x4 parentWorld,
        List<float> vertices,
        List<float> normals,
        List<int> indices,
        HashSet<int> visited,
        CancellationToken cancellationToken)
    {
        // visited.Add returns false for a node already seen, so each node is visited at most once
        // per load.
        if (nodeIndex < 0 || nodeIndex >= nodesArr.Length || !visited.Add(nodeIndex))
        {
            return;
        }

        // Checked once per node, which keeps large scene graphs responsive to cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        var node = nodesArr[nodeIndex];
        var local = ReadNodeTransform(node);
        // System.Numerics uses row vectors, so local * parentWorld applies the node's own
        // transform first and its parent's second.
        var world = local * parentWorld;

        // A node without "mesh" still passes its transform on to its children.
        if (node.TryGetProperty("mesh", out var meshProp))
        {
            var meshIndex = meshProp.GetInt32();
            if (meshIndex >= 0 && meshIndex < meshesArr.Length)
            {
                AppendMesh(meshesArr[meshIndex], context, world, vertices, normals, indices, cancellationToken);
            }
        }

        // Recursion depth equals the depth of the node tree.
        foreach (var childEl in ToArray(node, "children"))
        {
            WalkNode(nodesArr, meshesArr, context, childEl.GetInt32(), world, vertices, normals, indices, visited,
                cancellationToken);
        }
    }

    private static Matrix4x4 ReadNodeTransform(JsonElement node)
    {
        if (node.TryGetProperty("matrix", out var matrixProp) && matrixProp.ValueKind == JsonValueKind.Array)
        {
            // glTF matrices are column-major; Matrix4x4's row-parameter constructor reads them as such,
            // so this yields the transpose of the usual math convention and is handled once at import.
            var m = matrixProp.EnumerateArray().Select(element => element.GetSingle()).ToArray();
            // An array of any other length falls through to the translation, rotation and scale
            // properties.
            if (m.Length == 16)
            {
                return new Matrix4x4(
                    m[0], m[1], m[2], m[3],
                    m[4], m[5], m[6], m[7],
                    m[8], m[9], m[10], m[11],
                    m[12], m[13], m[14], m[15]);
            }
        }

        // Missing or wrong-length properties default to unit scale, no rotation and no
        // translation.
        var scale = ReadVector3(node, "scale", Vector3.One);
        var rotation = ReadQuaternion(node);
        var translation = ReadVector3(node, "translation", Vector3.Zero);
        // In row-vector order this scales first, then rotates, then translates, as glTF's T × R ×
        // S describes for column vectors.
        return Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(translation);
    }

    private static Vector3 ReadVector3(JsonElement node, string propertyName, Vector3 fallback)
    {
        var arr = ToArray(node, propertyName);
        return arr.Length != 3 ? fallback : new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
    }

    private static Quaternion ReadQuaternion(JsonElement node)
    {
        var arr = ToArray(node, "rotation");
        // glTF stores rotation as x, y, z, w, the same order as this Quaternion constructor.
        return arr.Length != 4 ? Quaternion.Identity : new Quaternion(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle(), arr[3].GetSingle());
    }

    /// <summary>
    /// Appends each triangle primitive of the mesh, transformed by world, to the shared output
    /// lists. Vertices are shared by index when the file has normals, and duplicated per face when
    /// it does not.
    /// </summary>
    private static void AppendMesh(JsonElement mesh, MeshContext context, Matrix4x4 world, List<float> vertices,
        List<float> normals, List<int> indices, CancellationToken cancellationToken)
    {
        foreach (var primEl in ToArray(mesh, "primitives"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // glTF's default mode is 4, so a missing "mode" means triangles. Points, lines, strips
            // and fans are skipped.
            var mode = primEl.TryGetProperty("mode", out var modeProp) ? modeProp.GetInt32() : 4;    // 4 = TRIANGLES
            if (mode != 4 || !primEl.TryGetProperty("attributes", out var attrs) || !attrs.TryGetProperty("POSITION", out var posProp))
            {
                continue;  // Only triangle meshes with positions are handled.
            }

            var position = context.ReadVec3(posProp.GetInt32());
            // Zero when the POSITION accessor was out of range, because ReadVec3 then returns an
            // empty array.
            var vertexCount = position.Length / 3;
            if (vertexCount == 0)
            {
                continue;
            }

            // A primitive without "indices" draws its vertices in order: 0, 1, 2 form the first
            // triangle, 3, 4, 5 the next.
            var primitiveIndices = primEl.TryGetProperty("indices", out var idxProp)
                ? context.ReadIndices(idxProp.GetInt32())
                : Enumerable.Range(0, vertexCount).ToArray();
            // With normals present, the primitive's vertices are copied once and shared by index,
            // like the source.
            if (attrs.TryGetProperty("NORMAL", out var normProp))
            {
                // While here, read normals and transform them by the node world matrix.
                var normal = context.ReadVec3(normProp.GetInt32());
                // Normals take the inverse transpose of the world matrix, so scale and skew keep
                // them perpendicular, and are then made unit length again.
                var normalMatrix = Matrix4x4.Invert(world, out var inverse) ? Matrix4x4.Transpose(inverse) : world;
                // Existing vertices offset this primitive's indices. Example: 30 floats already
                // appended gives 10, so local index 0 becomes global index 10.
                var baseVertex = vertices.Count / 3;
                for (var v = 0; v < vertexCount; v++)
                {
                    AppendPosition(vertices, Vector3.Transform(VertexAt(position, v), world));
                    // If the NORMAL accessor holds fewer elements than POSITION, the missing
                    // normals become zero.
                    var normalVec = v * 3 + 2 < normal.Length ? VertexAt(normal, v) : Vector3.Zero;
                    var transformed = Vector3.TransformNormal(normalVec, normalMatrix);
                    // A normal that collapses to near zero length is stored as zero instead of
                    // being normalized into NaN.
                    AppendNormal(normals, transformed.LengthSquared() > 1e-12f ? Vector3.Normalize(transformed) : Vector3.Zero);
                }

                foreach (var index in primitiveIndices)
                {
                    // Indices outside this primitive's vertex range are not added.
                    if (index >= 0 && index < vertexCount)
                    {
                        indices.Add(baseVertex + index);
                    }
                }
            }
            else
            {
                // No normals: Generate flat ones per triangle.
                for (var t = 0; t + 2 < primitiveIndices.Length; t += 3)
                {
                    // Each triangle gets three fresh vertices so its face normal is not shared
                    // with neighbouring faces.
                    var i0 = primitiveIndices[t];
                    var i1 = primitiveIndices[t + 1];
                    var i2 = primitiveIndices[t + 2];
                    // A triangle with any out-of-range corner is skipped whole.
                    if (i0 < 0 || i0 >= vertexCount || i1 < 0 || i1 >= vertexCount || i2 < 0 || i2 >= vertexCount)
                    {
                        continue;
                    }

                    var p0 = Vector3.Transform(VertexAt(position, i0), world);
                    var p1 = Vector3.Transform(VertexAt(position, i1), world);
                    var p2 = Vector3.Transform(VertexAt(position, i2), world);
                    // Computed after the world transform so the normal matches the placed
                    // triangle. Counter-clockwise winding gives the outward direction.
                    var cross = Vector3.Cross(p1 - p0, p2 - p0);
                    var faceNormal = cross.LengthSquared() > 1e-12f ? Vector3.Normalize(cross) : Vector3.Zero;
                    var baseVertex = vertices.Count / 3;
                    foreach (var p in new[] { p0, p1, p2 })
                    {
                        AppendPosition(vertices, p);
                        AppendNormal(normals, faceNormal);
                    }

                    indices.Add(baseVertex);
                    indices.Add(baseVertex + 1);
                    indices.Add(baseVertex + 2);
                }
            }
        }
    }

    /// <summary>
    /// Index is a vertex number, so vertex 2 reads floats 6, 7 and 8.
    /// </summary>
    private static Vector3 VertexAt(float[] flat, int index) =>
        new(flat[index * 3], flat[index * 3 + 1], flat[index * 3 + 2]);

    /// <summary>Appends a position in plate space: glTF is Y-up (right-handed) while the plate is Z-up millimeters.</summary>
    private static void AppendPosition(List<float> vertices, Vector3 v)
    {
        // The mapping (x, y, z) to (x, -z, y) is a proper rotation, so winding and normal
        // directions survive. Example: (1, 2, 3) m becomes (1000, -3000, 2000) mm.
        vertices.Add(v.X * MetersToMillimeters);
        vertices.Add(-v.Z * MetersToMillimeters);
        vertices.Add(v.Y * MetersToMillimeters);
    }

    private static void AppendNormal(List<float> normals, Vector3 v)
    {
        // Same axis swap as positions, but without the millimetre scale, so normals stay unit
        // length.
        normals.Add(v.X);
        normals.Add(-v.Z);
        normals.Add(v.Y);
    }

    /// <summary>
    /// A missing or non-array property gives an empty array, so callers can loop without checks. It
    /// is public because GltfModelLoader reads "buffers" through it.
    /// </summary>
    public static JsonElement[] ToArray(JsonElement parent, string propertyName)
    {
        return parent.TryGetProperty(propertyName, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().ToArray()
            : [];
    }

    private static ModelGeometry EmptyGeometry() => new(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<float>());
}
