namespace ModelLibrary.Embroidery;

/// <summary>
/// Decodes the Tajima DST (.DST) stitch machine format.
///
/// A DST file is a fixed 512-byte ASCII header followed by a stream of 3-byte stitch
/// records. Each record packs a signed relative X and Y move in balanced base 3
/// (±1, ±3, ±9, ±27 and ±81 units of 0.1 mm), plus control bits in the third byte
/// that mark jumps, sequins, colour changes and the end of the design.
/// </summary>
public static class DstReader
{
	private const int HeaderSize = 512;
	/// <summary>
	/// Caps how many records are read, so an oversized stream yields a truncated design rather than
	/// unbounded growth.
	/// </summary>
	private const int MaxStitchRecords = 2_000_000;

	/// <summary>Reads a DST file from disk.</summary>
	public static EmbroideryDesign Read(string path)
	{
		using FileStream stream = File.OpenRead(path);
		return Read(stream, Path.GetFileNameWithoutExtension(path));
	}

	public static EmbroideryDesign Read(Stream stream, string? fallbackLabel = null)
	{
		byte[] header = new byte[HeaderSize];
		if (ReadFully(stream, header) < HeaderSize)
		{
			throw new DstFormatException("The file is too short to contain a DST header.");
		}

		string? designLabel = ExtractLabel(header);
		string? label = string.IsNullOrEmpty(designLabel) ? fallbackLabel : designLabel;

		List<Stitch> stitches = new();
		int dx10 = 0;
		int dy10 = 0;
		double minX = 0;
		double minY = 0;
		double maxX = 0;
		double maxY = 0;
		int normalCount = 0;
		int jumpCount = 0;
		int sequinCount = 0;
		int colorChangeCount = 0;

		Span<byte> record = stackalloc byte[3];
		// A trailing partial record of one or two bytes is silently dropped, as is anything after
		// the cap.
		while (stitches.Count < MaxStitchRecords && ReadFully(stream, record) == 3)
		{
			byte b0 = record[0];
			byte b1 = record[1];
			byte b2 = record[2];

			// 0xF3 is the final end-of-design marker: stop reading once it appears.
			if ((b2 & 0b1111_0011) == 0b1111_0011)
			{
				break;
			}

			// Order matters: colour-change bits are a superset of the sequin and jump masks, so
			// they must be tested first.
			StitchType type = (b2 & 0b1100_0011) == 0b1100_0011 ? StitchType.ColorChange
				: (b2 & 0b0100_0011) == 0b0100_0011 ? StitchType.Sequin
				: (b2 & 0b1000_0011) == 0b1000_0011 ? StitchType.Jump
				: StitchType.Normal;
			// Deltas accumulate in integer tenths of a millimetre to avoid drift; each record
			// moves at most 121 units per axis.
			dx10 += DecodeDeltaX(b0, b1, b2);
			dy10 += DecodeDeltaY(b0, b1, b2);

			double x = dx10 / 10.0;
			double y = dy10 / 10.0;
			stitches.Add(new Stitch(x, y, type));

			// The first stitch seeds the bounds, so the box need not include the origin.
			if (stitches.Count == 1)
			{
				minX = maxX = x;
				minY = maxY = y;
			}
			else
			{
				// The else-if is sound because after seeding min never exceeds max, so a value
				// cannot be both.
				if (x < minX) minX = x; else if (x > maxX) maxX = x;
				if (y < minY) minY = y; else if (y > maxY) maxY = y;
			}

			switch (type)
			{
				case StitchType.Normal: normalCount++; break;
				case StitchType.Jump: jumpCount++; break;
				case StitchType.Sequin: sequinCount++; break;
				case StitchType.ColorChange: colorChangeCount++; break;
			}
		}

		// A file whose first record is the end marker also lands here.
		if (stitches.Count == 0)
		{
			throw new DstFormatException("No stitch records were found after the header.");
		}

		return new EmbroideryDesign(
			label,
			stitches,
			minX,
			minY,
			maxX,
			maxY,
			normalCount,
			jumpCount,
			sequinCount,
			colorChangeCount);
	}

	// X coefficients: +1, -1, +9, -9, +3, -3, +27, -27, +81, -81 (Tajima balanced base 3).
	private static int DecodeDeltaX(byte b0, byte b1, byte b2)
	{
		int dx = 0;
		if (GetBit(b0, 0)) dx += 1;
		if (GetBit(b0, 1)) dx -= 1;
		if (GetBit(b0, 2)) dx += 9;
		if (GetBit(b0, 3)) dx -= 9;
		if (GetBit(b1, 0)) dx += 3;
		if (GetBit(b1, 1)) dx -= 3;
		if (GetBit(b1, 2)) dx += 27;
		if (GetBit(b1, 3)) dx -= 27;
		if (GetBit(b2, 2)) dx += 81;
		if (GetBit(b2, 3)) dx -= 81;
		return dx;
	}

	// Y coefficients: +1, -1, +9, -9, +3, -3, +27, -27, +81, -81 with the Y signs at bit
	// 7 of b0 rather than bit 0.
	private static int DecodeDeltaY(byte b0, byte b1, byte b2)
	{
		int dy = 0;
		if (GetBit(b0, 7)) dy += 1;
		if (GetBit(b0, 6)) dy -= 1;
		if (GetBit(b0, 5)) dy += 9;
		if (GetBit(b0, 4)) dy -= 9;
		if (GetBit(b1, 7)) dy += 3;
		if (GetBit(b1, 6)) dy -= 3;
		if (GetBit(b1, 5)) dy += 27;
		if (GetBit(b1, 4)) dy -= 27;
		if (GetBit(b2, 5)) dy += 81;
		if (GetBit(b2, 4)) dy -= 81;
		return dy;
	}

	/// <summary>
	/// Bit 0 is the least significant bit.
	/// </summary>
	private static bool GetBit(byte value, int bit) => ((value >> bit) & 1) != 0;

	/// <summary>Reads exactly <c>buffer.Length</c> bytes, or fewer at end of stream.</summary>
	private static int ReadFully(Stream stream, Span<byte> buffer)
	{
		int total = 0;
		while (total < buffer.Length)
		{
			int read = stream.Read(buffer[total..]);
			// A zero-byte read means end of stream, so a short count reports truncation.
			if (read == 0) break;
			total += read;
		}
		return total;
	}

	/// <summary>
	/// Pulls the optional "LA:" label out of the DST header and returns the human-readable
	/// part with padding (trailing spaces, the `\r` line terminator and any following
	/// header fields) stripped off.
	/// </summary>
	private static string? ExtractLabel(byte[] header)
	{
		// Decode the whole header as ASCII for a generic scan.
		string ascii = System.Text.Encoding.ASCII.GetString(header);
		int labelIndex = ascii.IndexOf("LA:", StringComparison.Ordinal);
		if (labelIndex < 0) return null;

		int start = labelIndex + "LA:".Length;
		int end = start;
		// Scanning also stops at '*' or '\n', and at the end of the 512-byte header if none
		// appears.
		while (end < ascii.Length && ascii[end] != '\r' && ascii[end] != '\n' && ascii[end] != '*')
		{
			end++;
		}

		// An "LA:" field of only spaces yields an empty string, which makes Read fall back to the
		// file name.
		return ascii[start..end].Trim();
	}
}
