/*
 * Reads a binary glTF file on a worker thread, splits it into its JSON chunk and optional BIN
 * chunk, and parses the JSON. It then turns each declared buffer into bytes and passes the JSON
 * root and those buffers to GltfSceneReader.BuildGeometry. A buffer without a uri takes the BIN
 * chunk, a data: URI is base64-decoded, and any other URI is read as a file next to the .glb.
 */
using System.Text.Json;
using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Loaders;

/// <summary>
/// Reads GLB (binary glTF): one container with the glTF JSON in one chunk and the vertex
/// data it indexes into in a BIN chunk.
/// </summary>
public sealed class GlbModelLoader : IModelLoader
{
    private const uint GlbMagic = 0x46546C67; // "glTF", little-endian
    private const uint JsonChunkType = 0x4E4F534A; // "JSON", little-endian
    private const uint BinChunkType = 0x004E4942; // "BIN\0", little-endian

    public bool CanLoad(string path) => Path.GetExtension(path).Equals(".glb", StringComparison.OrdinalIgnoreCase);

    public Task<ModelGeometry> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        // The token reaches only scene building, so reading and chunk splitting are not cancelled.
        return Task.Run(() => Load(path, cancellationToken));
    }

    private static ModelGeometry Load(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The GLB file no longer exists.", path);
        }

        var bytes = File.ReadAllBytes(path);
        (var jsonChunk, var binaryChunk) = SplitChunks(bytes);

        // The document is disposed only after BuildGeometry returns, because the root element is
        // valid only while it lives.
        using var document = JsonDocument.Parse(jsonChunk);
        var root = document.RootElement;
        var buffers = ResolveBuffers(root, binaryChunk, path);
        return GltfSceneReader.BuildGeometry(root, buffers, cancellationToken);
    }

    private static (byte[] Json, byte[]? Binary) SplitChunks(byte[] bytes)
    {
        // The header is three 32-bit values: magic, version, and total length.
        if (bytes.Length < 12)
        {
            throw new InvalidDataException("File is too small to be a valid GLB.");
        }

        if (BitConverter.ToUInt32(bytes, 0) != GlbMagic)
        {
            throw new InvalidDataException("Not a glTF binary (.glb) file.");
        }

        // The version at offset 4 is not checked. A declared length shorter than the file makes
        // any trailing bytes ignored.
        var declaredLength = BitConverter.ToUInt32(bytes, 8);
        if (declaredLength > bytes.Length)
        {
            throw new InvalidDataException("GLB length header does not match the file size.");
        }

        byte[]? json = null;
        byte[]? binary = null;
        var offset = 12;
        // Each chunk has a 4-byte length and a 4-byte type before its data. The loop stops when
        // fewer than 8 header bytes remain inside the declared length.
        while (offset + 8 <= declaredLength)
        {
            var length = BitConverter.ToUInt32(bytes, offset);
            var type = BitConverter.ToUInt32(bytes, offset + 4);
            var dataStart = offset + 8;
            // A chunk that runs past the file ends the scan, and the chunks already found are
            // kept.
            if (dataStart + length > bytes.Length)
            {
                break;
            }

            // Unknown chunk types are skipped, and a later chunk of the same type replaces an
            // earlier one.
            if (type == JsonChunkType)
            {
                json = bytes.AsSpan(dataStart, (int)length).ToArray();
            }
            else if (type == BinChunkType)
            {
                binary = bytes.AsSpan(dataStart, (int)length).ToArray();
            }

            offset = dataStart + (int)length;
        }

        return json is null
            ? throw new InvalidDataException("GLB file has no JSON chunk.")
            : (json, binary);
    }

    private static byte[]?[] ResolveBuffers(JsonElement root, byte[]? binaryChunk, string glbPath)
    {
        var source = GltfSceneReader.ToArray(root, "buffers");
        var buffers = new byte[]?[source.Length];
        for (var index = 0; index < source.Length; index++)
        {
            // A buffer with no uri refers to the embedded BIN chunk, which may be null.
            if (!source[index].TryGetProperty("uri", out var uriProperty))
            {
                buffers[index] = binaryChunk;
                continue;
            }

            var uri = uriProperty.GetString() ?? "";
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the first comma is decoded, and a URI with no comma gives a
                // null buffer.
                var comma = uri.IndexOf(',');
                buffers[index] = comma < 0
                    ? null
                    : Convert.FromBase64String(uri[(comma + 1)..]);
                continue;
            }

            // The path is percent-decoded and taken relative to the .glb's directory. A missing
            // file gives a null buffer instead of throwing.
            var external = Path.Combine(Path.GetDirectoryName(glbPath) ?? "", Uri.UnescapeDataString(uri));
            buffers[index] = File.Exists(external) ? File.ReadAllBytes(external) : null;
        }

        return buffers;
    }
}
