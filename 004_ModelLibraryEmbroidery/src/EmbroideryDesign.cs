namespace ModelLibrary.Embroidery;

/// <summary>A single stitch in a decoded embroidery design, in millimetres.</summary>
public readonly record struct Stitch(double X, double Y, StitchType Type);

/// <summary>Thread/movement categories distinguished by a DST stitch record.</summary>
public enum StitchType
{
	/// <summary>A normal stitch the machine sews along.</summary>
	Normal,

	/// <summary>A no-sew move between segments.</summary>
	Jump,

	/// <summary>A thread colour change.</summary>
	ColorChange,

	/// <summary>A sequin stitch.</summary>
	Sequin,

	/// <summary>A thread cut before a move.</summary>
	Trim,
}

/// <summary>
/// A fully decoded embroidery design: every stitch with its absolute position in
/// millimetres, plus the bounding box across all stitches (including jumps).
/// </summary>
public sealed record EmbroideryDesign(
	string Label,
	IReadOnlyList<Stitch> Stitches,
	double MinX,
	double MinY,
	double MaxX,
	double MaxY,
	int NormalStitchCount,
	int JumpCount,
	int SequinCount,
	int ColorChangeCount)
{
	/// <summary>Width of the design's bounding box in millimetres.</summary>
	public double WidthMm => Math.Max(0, MaxX - MinX);

	/// <summary>Height of the design's bounding box in millimetres.</summary>
	public double HeightMm => Math.Max(0, MaxY - MinY);

	/// <summary>Number of distinct thread colour segments (colour changes + 1).</summary>
	public int ThreadColorCount => ColorChangeCount + 1;
}
