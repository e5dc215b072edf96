namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// The colors a .3mf declares, as normalized "#RRGGBB[AA]" strings whose list position is the
/// 0-based material slot, and the slot each object id and part id uses.
/// </summary>
internal sealed record ThreeMfColorIntent(IReadOnlyList<string> Colors, IReadOnlyDictionary<int, int> ObjectColorIndexes) {
	/// <summary>
	/// True when the colors come from the project's filament list rather than core materials.
	/// </summary>
	public bool FromProjectFilaments { get; init; }
	public IReadOnlyDictionary<int, int> PartColorIndexes { get; init; } = new Dictionary<int, int>();
	/// <summary>
	/// The first declared color, or null when the file declares none.
	/// </summary>
	public string? PrimaryColor => Colors.Count > 0 ? Colors[0] : null;
}
