using ModelLibrary.Core.Interfaces;

namespace ModelLibrary.Rendering.Thumbnails;

/// <summary>
/// Software rasterizer that renders an indexed triangle mesh into a 320x220 BGRA thumbnail.
/// Uses 2x2 supersampled antialiasing, an isometric projection and a fixed light direction,
/// drawing the shaded model on a dark background.
///
/// The rasterizer enforces mesh budgets:
/// - triangles beyond 2,000,000 are thinned out by rendering every n-th triangle
/// - total raster operations (bounding-box pixels visited) cannot exceed 250,000,000;
///   once the budget is spent, the remaining triangles are dropped
///
/// Triangles are rendered in submission order with the nearest fragment winning depth.
/// </summary>
public static class ThumbnailRasterizer
{
    public const int Width = 320;
    public const int Height = 220;
    private const int Supersample = 2;

    /// <summary>Maximum triangles rendered before the mesh is thinned out.</summary>
    private const int MaxTriangles = 2_000_000;

    /// <summary>
    /// Total budget of raster operations (pixels visited in triangle bounding boxes)
    /// for one thumbnail. Once it is used up, the remaining triangles are not drawn.
    /// </summary>
    private const long MaxRasterOperations = 250_000_000;

    private const byte BackgroundB = 27;
    private const byte BackgroundG = 21;
    private const byte BackgroundR = 18;

    /// <summary>Default base color is soft slate (light blue-grey).</summary>
    private static readonly (float R, float G, float B) DefaultBase = (90f, 150f, 200f);

    /// <summary>
    /// Convenience overload that renders with the default slate color and no per-triangle palette.
    /// </summary>
    public static byte[]? Render(
        IReadOnlyList<float> vertices,
        IReadOnlyList<int> indices,
        CancellationToken cancellationToken = default) => Render(vertices, indices, null, null, cancellationToken);

    /// <summary>
    /// Returns null when there are fewer than three vertices or indices, or when every vertex has a
    /// NaN coordinate; otherwise a 320x220 BGRA buffer with opaque alpha.
    /// </summary>
    public static byte[]? Render(
        IReadOnlyList<float> vertices,
        IReadOnlyList<int> indices,
        TriangleColorMap? triangleColors,
        ModelColor? color,
        CancellationToken cancellationToken = default)
    {
        int vertexCount = vertices.Count / 3;
        if (vertexCount < 3 || indices.Count < 3) return null;

        (float, float, float) baseColor = color is { } c ? ModelColor(c) : DefaultBase;
        (float, float, float)[]? palette = triangleColors?.Palette is { Count: > 0 } pal
            ? pal.Select(ModelColor).ToArray()
            : null;
        // Per-triangle indices are used only when the palette is non-empty; an empty palette falls
        // back to the base color for every triangle.
        IReadOnlyList<byte>? colorIndices = palette is not null ? triangleColors!.PaletteIndexPerTriangle : null;

        // Bounding of the model for centering and scaling.
        float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
        float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        // NaN vertices are skipped so one bad coordinate cannot poison the bounds; if all are NaN
        // the minimums stay infinite and the render is abandoned.
        for (int i = 0; i + 2 < vertices.Count; i += 3)
        {
            float x = vertices[i], y = vertices[i + 1], z = vertices[i + 2];
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) continue;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        if (float.IsInfinity(minX) || float.IsInfinity(minY) || float.IsInfinity(minZ)) return null;
        float centerX = (minX + maxX) / 2f, centerY = (minY + maxY) / 2f, centerZ = (minZ + maxZ) / 2f;
        float size = Math.Max(Math.Max(maxX - minX, maxY - minY), maxZ - minZ);
        // The largest extent maps to 165 output pixels, doubled for supersampling; a flat or
        // single-point model keeps scale 1 to avoid dividing by zero.
        float scale = (size <= 0 ? 1f : 165f / size) * Supersample;
        int renderW = Width * Supersample;
        int renderH = Height * Supersample;

        // Pre-project all vertices to screen space once; shared vertices reuse their projection.
        var screenX = new float[vertexCount];
        var screenY = new float[vertexCount];
        var depth = new float[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            float x = vertices[v * 3] - centerX;
            float y = vertices[v * 3 + 1] - centerY;
            float z = vertices[v * 3 + 2] - centerZ;
            // Isometric projection (axis = .7071*(x - y))
            screenX[v] = (float)((x - y) * 0.7071 * scale) + renderW / 2f;
            // Screen Y grows downward, so the projected height is subtracted from the centre;
            // larger z moves a vertex up the image.
            screenY[v] = renderH / 2f - (float)((z * 0.82 - (x + y) * 0.29) * scale);
            // Larger depth means nearer the viewer, which is why the z-buffer starts at negative
            // infinity and keeps the greater value.
            depth[v] = (float)((x + y) * 0.7071 + z * 0.25);
        }

        // BGRA backing buffer filled with the dark background color.
        var pixels = new byte[renderW * renderH * 4];
        for (int p = 0; p < pixels.Length; p += 4) { pixels[p] = BackgroundB; pixels[p + 1] = BackgroundG; pixels[p + 2] = BackgroundR; pixels[p + 3] = 255; }
        var zbuffer = new float[renderW * renderH];
        Array.Fill(zbuffer, float.NegativeInfinity);

        int triangleCount = indices.Count / 3;

        // Compute decimation factor: drop enough triangles to stay within budgets.
        // With stride S, we process ceil(triangleCount / S) triangles, so
        // S = triangleCount / MaxTriangles + 1 keeps the count under MaxTriangles.
        int triangleStride = triangleCount > MaxTriangles ? triangleCount / MaxTriangles + 1 : 1;

        // Rasterize all triangles with submission order and nearest-depth-wins ordering.
        // Track cumulative raster operations and drop triangles if budget exhausted.
        long remainingOps = MaxRasterOperations;
        for (int t = 0; t < triangleCount && remainingOps > 0; t += triangleStride)
        {
            // Cancellation is checked once every 65,536 triangle indices, keeping the check off
            // the hot path.
            if ((t & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();

            int ia = indices[t * 3], ib = indices[t * 3 + 1], ic = indices[t * 3 + 2];
            // The unsigned cast rejects negative and too-large indices in one comparison each, so
            // malformed meshes skip triangles instead of throwing.
            if ((uint)ia >= (uint)vertexCount || (uint)ib >= (uint)vertexCount || (uint)ic >= (uint)vertexCount) continue;

            // Shade by how much the face normal points towards a fixed light direction;
            // degenerate triangles get a neutral shade.
            float edge1X = vertices[ib * 3] - vertices[ia * 3];
            float edge1Y = vertices[ib * 3 + 1] - vertices[ia * 3 + 1];
            float edge1Z = vertices[ib * 3 + 2] - vertices[ia * 3 + 2];
            float edge2X = vertices[ic * 3] - vertices[ia * 3];
            float edge2Y = vertices[ic * 3 + 1] - vertices[ia * 3 + 1];
            float edge2Z = vertices[ic * 3 + 2] - vertices[ia * 3 + 2];
            float normalX = edge1Y * edge2Z - edge1Z * edge2Y;
            float normalY = edge1Z * edge2X - edge1X * edge2Z;
            float normalZ = edge1X * edge2Y - edge1Y * edge2X;
            double normalLength = Math.Sqrt((double)normalX * normalX + (double)normalY * normalY + (double)normalZ * normalZ);
            // Dot product with a fixed light vector, divided by the normal length to get a cosine;
            // a zero-area triangle gets 0.65.
            double facing = normalLength > 0 ? (normalX * -0.35 + normalY * -0.45 + normalZ * 0.82) / normalLength : 0.65;
            // Shade ranges from 0.35 fully away from the light to 1.0 facing it, so back faces are
            // dimmed but never black.
            double shade = (70 + Math.Clamp(facing, 0, 1) * 130) / 200;

            // Determine triangle color: per-triangle palette if available, else base
            var (r, g, b) = palette is null || colorIndices is null || t >= colorIndices.Count
                ? baseColor
                : palette[Math.Min((int)colorIndices[t], palette.Length - 1)];
            // The cast to byte needs the clamp; palette colors from Linear are already at most 255
            // and shade is at most 1.
            var shadedB = (byte)Math.Min(b * shade, 255);
            var shadedG = (byte)Math.Min(g * shade, 255);
            var shadedR = (byte)Math.Min(r * shade, 255);

            long opsUsed = FillTriangle(pixels, zbuffer, renderW, renderH,
                screenX[ia], screenY[ia], depth[ia],
                screenX[ib], screenY[ib], depth[ib],
                screenX[ic], screenY[ic], depth[ic],
                shadedB, shadedG, shadedR);

            remainingOps -= opsUsed;
        }

        // The supersampled buffer is averaged down 2x2 into the final thumbnail size.
        return Downsample(pixels, renderW);
    }

    internal static (float R, float G, float B) ModelColor(ModelColor color) => (Linear(color.R), Linear(color.G), Linear(color.B));
    /// <summary>
    /// Maps 0..255 to 48..255 so even a black model color stays visible against the dark
    /// background.
    /// </summary>
    internal static float Linear(byte value) => 48f + value * 207f / 255f;

    /// <summary>
    /// Fill triangle with depth testing, returning raster operations used.
    /// Operations are counted as the pixels in the clipped bounding box of the triangle.
    /// </summary>
    private static long FillTriangle(byte[] pixels, float[] depth,
        int width, int height,
        float ax, float ay, float ad,
        float bx, float by, float bd,
        float cx, float cy, float cd,
        byte colorB, byte colorG, byte colorR)
    {
        // Guard against NaN which breaks bounds clamp and edge math (NaN comparisons are always false,
        // causing all pixels to be skipped in the inside-triangle test)
        if (float.IsNaN(ax) || float.IsNaN(bx) || float.IsNaN(cx) ||
            float.IsNaN(ay) || float.IsNaN(by) || float.IsNaN(cy))
            return 0;

        float minX = MathF.Min(ax, MathF.Min(bx, cx));
        float maxX = MathF.Max(ax, MathF.Max(bx, cx));
        float minY = MathF.Min(ay, MathF.Min(by, cy));
        float maxY = MathF.Max(ay, MathF.Max(by, cy));
        // Triangles entirely off-screen cost no operations and are not counted against the budget.
        if (maxX < 0 || maxY < 0 || minX > width - 1 || minY > height - 1)
            return 0;

        int x0 = (int)MathF.Floor(minX), x1 = (int)MathF.Ceiling(maxX);
        int y0 = (int)MathF.Floor(minY), y1 = (int)MathF.Ceiling(maxY);
        if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0;
        if (x1 > width - 1) x1 = width - 1;
        if (y1 > height - 1) y1 = height - 1;
        if (x0 > x1 || y0 > y1) return 0;

        // Twice the signed screen area; zero means the projected triangle is a line or point and
        // covers no samples.
        float denom = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        if (denom == 0) return 0;
        float invDenom = 1f / denom;

        for (int y = y0; y <= y1; y++)
        {
            // Samples at pixel centres, so a pixel is filled only when its centre lies inside the
            // triangle.
            float samplePointY = y + 0.5f;
            int row = y * width;
            for (int x = x0; x <= x1; x++)
            {
                float samplePointX = x + 0.5f;
                float u = ((by - cy) * (samplePointX - cx) + (cx - bx) * (samplePointY - cy)) * invDenom;
                if (u < 0 || u > 1) continue;
                float v = ((cy - ay) * (samplePointX - cx) + (ax - cx) * (samplePointY - cy)) * invDenom;
                if (v < 0 || v > 1) continue;
                float w = 1 - u - v;
                if (w < 0) continue;
                float z = u * ad + v * bd + w * cd;
                int idx = row + x;
                // Ties keep the earlier fragment, so among coplanar triangles submission order
                // decides which color shows.
                if (z <= depth[idx]) continue;
                depth[idx] = z;
                int p = idx * 4;
                pixels[p] = colorB; pixels[p + 1] = colorG; pixels[p + 2] = colorR;
            }
        }

        // Operations = pixels in the clipped bounding box
        long pixelsCovered = (long)(x1 - x0 + 1) * (y1 - y0 + 1);
        // The whole clipped box is charged even where samples fall outside the triangle, so long
        // thin diagonal triangles use budget quickly.
        return pixelsCovered;
    }

    private static byte[] Downsample(byte[] source, int sourceWidth)
    {
        var output = new byte[Width * Height * 4];
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int totalB = 0, totalG = 0, totalR = 0;
            for (int sy = 0; sy < Supersample; sy++)
            {
                int srcRow = (y * Supersample + sy) * sourceWidth;
                for (int sx = 0; sx < Supersample; sx++)
                {
                    int src = (srcRow + x * Supersample + sx) * 4;
                    // Channels are summed in buffer order: blue, then green, then red.
                    totalB += source[src]; totalG += source[src + 1]; totalR += source[src + 2];
                }
            }
            int d = (y * Width + x) * 4;
            output[d] = (byte)(totalB / (Supersample * Supersample));
            output[d + 1] = (byte)(totalG / (Supersample * Supersample));
            output[d + 2] = (byte)(totalR / (Supersample * Supersample));
            output[d + 3] = 255;
        }
        return output;
    }
}
