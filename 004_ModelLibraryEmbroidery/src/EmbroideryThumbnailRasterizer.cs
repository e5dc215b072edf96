namespace ModelLibrary.Embroidery;

/// <summary>
/// Rasterizes a decoded <see cref="EmbroideryDesign"/> into a small thumbnail.
/// </summary>
/// <remarks>
/// Returns 32-bit BGRA pixels with opaque alpha in top-down row order.
/// </remarks>
public static class EmbroideryThumbnailRasterizer
{
	/// <summary>Final thumbnail width in pixels.</summary>
	public const int Width = 320;

	/// <summary>Final thumbnail height in pixels.</summary>
	public const int Height = 220;

	// Rendering happens at double the final resolution and is averaged down at the
	// end to soften the stitch lines.
	private const int Supersample = 2;
	/// <summary>
	/// Margin on each side before supersampling, so 40 render pixels.
	/// </summary>
	private const int MarginDip = 20;
	private const byte BackgroundR = 18;
	private const byte BackgroundG = 21;
	private const byte BackgroundB = 27;

	/// <summary>
	/// Renders <paramref name="design"/> to a <c>Width * Height * 4</c> byte array, or
	/// returns <c>null</c> if the design has no stitches.
	/// </summary>
	public static byte[]? Render(EmbroideryDesign design)
	{
		if (design.Stitches.Count == 0)
		{
			return null;
		}

		int renderWidth = Width * Supersample;
		int renderHeight = Height * Supersample;
		int margin = MarginDip * Supersample;

		// Fit the design's bounding box into the render surface's safe area (the
		// render surface shrunk by a fixed margin) while preserving the design's
		// aspect ratio, then centre that scaled bounding box inside the surface.
		double designWidth = Math.Max(design.WidthMm, 0.001);
		// Clamps a zero extent, for example a single stitch or a straight line, to avoid division
		// by zero.
		double designHeight = Math.Max(design.HeightMm, 0.001);
		double safeWidth = Math.Max(1, renderWidth - margin * 2);
		double safeHeight = Math.Max(1, renderHeight - margin * 2);
		// Uses the tighter axis; for a 100 by 50 mm design, min(560/100, 360/50) = 5.6 pixels per
		// mm.
		double scale = Math.Min(safeWidth / designWidth, safeHeight / designHeight);
		double offsetX = (renderWidth - designWidth * scale) / 2 - design.MinX * scale;
		// Centres the scaled box; the same offset is then mirrored by the flip below.
		double offsetY = (renderHeight - designHeight * scale) / 2 - design.MinY * scale;

		// 640 * 440 * 4 bytes at the supersampled size.
		byte[] pixels = new byte[renderWidth * renderHeight * 4];

		for (int i = 0; i < pixels.Length; i += 4)
		{
			pixels[i] = BackgroundB;
			pixels[i + 1] = BackgroundG;
			pixels[i + 2] = BackgroundR;
			pixels[i + 3] = 0xFF;
		}

		int colorIndex = 0;
		(byte B, byte G, byte R) = Palette[0];
		// Cleared by every non-normal record so no line is drawn across a jump, sequin or colour
		// change.
		bool hasCursor = false;
		double cursorX = 0;
		double cursorY = 0;

		foreach (Stitch stitch in design.Stitches)
		{
			// DST Y increases upward, but the bitmap's row 0 is at the top, so
			// vertical scaling needs to be flipped rather than Y being passed
			// through unchanged.
			double pixelX = stitch.X * scale + offsetX;
			double pixelY = renderHeight - 1 - (stitch.Y * scale + offsetY);

			switch (stitch.Type)
			{
				case StitchType.ColorChange:
					colorIndex++;
					(B, G, R) = Palette[colorIndex % Palette.Length];
					hasCursor = false;
					break;
				case StitchType.Jump:
				case StitchType.Sequin:
					hasCursor = false;
					break;
				// This case must precede the unguarded Normal case, or no line would ever be
				// drawn.
				case StitchType.Normal when hasCursor:
					DrawLine(pixels, renderWidth, renderHeight, cursorX, cursorY, pixelX, pixelY, B, G, R);
					cursorX = pixelX;
					cursorY = pixelY;
					break;
				case StitchType.Normal:
					cursorX = pixelX;
					cursorY = pixelY;
					hasCursor = true;
					break;
			}
		}

		return Downsample(pixels, renderWidth);
	}

	/// <summary>
	/// Stamps small 3x3 squares along a straight line rather than using a true
	/// anti-aliased line rasterizer; the 2x supersample plus downsample handles
	/// stroke softness.
	/// </summary>
	private static void DrawLine(byte[] pixels, int width, int height, double x0, double y0, double x1, double y1, byte b, byte g, byte r)
	{
		double dx = x1 - x0;
		double dy = y1 - y0;
		double distance = Math.Sqrt(dx * dx + dy * dy);
		// About one stamp per render pixel of length; a zero-length move still stamps its end
		// point.
		int steps = Math.Max(1, (int)Math.Ceiling(distance));

		// Inclusive bound stamps both endpoints.
		for (int i = 0; i <= steps; i++)
		{
			double t = i / (double)steps;
			Stamp(pixels, width, height, x0 + dx * t, y0 + dy * t, b, g, r);
		}
	}

	private static void Stamp(byte[] pixels, int width, int height, double x, double y, byte b, byte g, byte r)
	{
		int cx = (int)Math.Round(x);
		int cy = (int)Math.Round(y);
		const int radius = 1;

		for (int py = cy - radius; py <= cy + radius; py++)
		{
			// Clipping per pixel lets stamps near or past the edge draw partially instead of
			// indexing out of range.
			if (py < 0 || py >= height) continue;
			int rowOffset = py * width;
			for (int px = cx - radius; px <= cx + radius; px++)
			{
				if (px < 0 || px >= width) continue;
				int index = (rowOffset + px) * 4;
				pixels[index] = b;
				pixels[index + 1] = g;
				pixels[index + 2] = r;
			}
		}
	}

	/// <summary>Averages each 2x2 block of the supersampled surface into the final 320x220.</summary>
	private static byte[] Downsample(byte[] source, int sourceWidth)
	{
		// Only the colour channels are averaged; alpha is forced back to opaque.
		byte[] thumbnail = new byte[Width * Height * 4];
		for (int y = 0; y < Height; y++)
		{
			for (int x = 0; x < Width; x++)
			{
				int r = 0, g = 0, b = 0;
				for (int dy = 0; dy < Supersample; dy++)
				{
					int rowOffset = (y * Supersample + dy) * sourceWidth;
					for (int dx = 0; dx < Supersample; dx++)
					{
						// Reads the Supersample by Supersample block whose top-left is (x*2, y*2)
						// in the render surface.
						int index = (rowOffset + x * Supersample + dx) * 4;
						r += source[index];
						g += source[index + 1];
						b += source[index + 2];
					}
				}

				int destination = (y * Width + x) * 4;
				// Integer division truncates; an average of 4 values summing 1021 becomes 255.
				thumbnail[destination] = (byte)(r / (Supersample * Supersample));
				thumbnail[destination + 1] = (byte)(g / (Supersample * Supersample));
				thumbnail[destination + 2] = (byte)(b / (Supersample * Supersample));
				thumbnail[destination + 3] = 0xFF;
			}
		}

		return thumbnail;
	}

	// A small fixed thread palette so each machine-controlled colour change in the
	// design reads as a visually distinct segment in the thumbnail.
	private static readonly (byte B, byte G, byte R)[] Palette = new[]
	{
		((byte)0xFF, (byte)0xA9, (byte)0x5A),
		((byte)0x59, (byte)0x7A, (byte)0xFF),
		((byte)0xA0, (byte)0xE0, (byte)0x7B),
		((byte)0x66, (byte)0xD1, (byte)0xFF),
		((byte)0xEA, (byte)0x92, (byte)0xC7),
		((byte)0xC5, (byte)0xD1, (byte)0x4F),
		((byte)0xC2, (byte)0xA5, (byte)0xF8),
		((byte)0xFF, (byte)0xC4, (byte)0xA0),
	};
}
