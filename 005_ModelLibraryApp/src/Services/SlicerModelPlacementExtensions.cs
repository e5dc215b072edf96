using System.Numerics;
using System.Windows.Media.Media3D;
using ModelLibrary.Printing.Slicers;

namespace ModelLibrary.App.Services;

/// <summary>Builds a slicer placement from what the 3D view shows; Rect3D is a WPF type, so this lives in the App.</summary>
internal static class SlicerModelPlacementExtensions
{
	extension(SlicerModelPlacement)
	{
		/// <summary>
		/// The model's print scale and the minimum corner of its shown bounds. An empty box, or the zero
		/// box a missing entry gives, leaves the placement to the slicer preparation.
		/// </summary>
		public static SlicerModelPlacement From(string path, Rect3D shownBounds)
		{
			var scale = ModelScaleStore.Load().TryGetValue(path, out var saved) ? saved : 1;
			var hasBounds = !shownBounds.IsEmpty && (shownBounds.SizeX > 0 || shownBounds.SizeY > 0 || shownBounds.SizeZ > 0);
			return new SlicerModelPlacement(
				Scale: scale,
				ShownMin: hasBounds ? new Vector3((float)shownBounds.X, (float)shownBounds.Y, (float)shownBounds.Z) : null);
		}
	}
}
