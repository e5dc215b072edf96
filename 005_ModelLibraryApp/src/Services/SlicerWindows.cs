using System.Runtime.InteropServices;
using System.Text;

namespace ModelLibrary.App.Services;

/// <summary>
/// Reads and focuses the dialog windows of desktop slicers. A dialog is owned by its slicer process
/// but is not that process's main window, which is how it is told apart here.
/// </summary>
internal static class SlicerWindows
{
	private const int RestoreCommand = 9; // SW_RESTORE

	/// <summary>Visible top-level windows of the given processes that are neither their main window nor a loading notice.</summary>
	public static IReadOnlyList<(nint Handle, string Title)> Dialogs(IReadOnlyCollection<int> processIds, IReadOnlyCollection<nint> mainWindows)
	{
		var found = new List<(nint Handle, string Title)>();
		EnumWindows((handle, _) =>
		{
			GetWindowThreadProcessId(handle, out var ownerId);
			// A window counts as a dialog when it is visible, belongs to one of the slicer
			// processes and is not one of their main windows.
			if (IsWindowVisible(handle) && processIds.Contains((int)ownerId) && !mainWindows.Contains(handle))
			{
				// Titles longer than the 256-character buffer are cut off.
				var buffer = new StringBuilder(256);
				GetWindowText(handle, buffer, buffer.Capacity);
				var title = buffer.ToString().Trim();
				// Titles beginning with "Loading" are progress notices rather than questions, so
				// they are skipped.
				if (title.Length > 0 && !title.StartsWith("Loading", StringComparison.OrdinalIgnoreCase))
				{
					found.Add((handle, title));
				}
			}

			// Returning true keeps the enumeration going over every top-level window.
			return true;
		}, nint.Zero);

		return found;
	}

	public static void BringToFront(nint handle)
	{
		// A minimised window is restored first; calling SetForegroundWindow alone would leave it
		// minimised.
		if (IsIconic(handle))
		{
			ShowWindow(handle, RestoreCommand);
		}

		SetForegroundWindow(handle);
	}

	private delegate bool EnumWindowsProc(nint handle, nint parameter);

	[DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);
	[DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint handle, StringBuilder text, int length);
	[DllImport("user32.dll")] private static extern bool IsIconic(nint handle);
	[DllImport("user32.dll")] private static extern bool ShowWindow(nint handle, int command);
	[DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint handle);
}
