/*
 * Prepares model files for a desktop slicer, launches it, and afterwards polls running processes
 * until a window title contains a launched file name. OpenAsync resolves the slicer executable,
 * has the preparation service build either one combined file or separate imports, and asks the
 * caller to confirm color-count and bed-fit problems. Only then does it launch and store the
 * prepared paths in LaunchedPaths. A caller passes those paths into the static
 * WaitUntilLoadedAsync, which shares no state with the instance. The static label helpers only
 * turn a PrinterProfile into UI text.
 */
using System.IO;
using ModelLibrary.Printing.Profiles;
using ModelLibrary.Printing.Slicers;

namespace ModelLibrary.App.Services;

/// <summary>
/// Launches a desktop slicer for one or many models and verifies that the slicer — not ModelLibrary —
/// has loaded them by watching the slicer window titles (which show the imported document name).
/// </summary>
internal sealed class SlicerHandoff
{
	private readonly SlicerImportPreparationService _preparation = new();
	private readonly SlicerLauncher _launcher = new();

	/// <summary>
	/// Stays empty until an OpenAsync call gets past both confirmations and the launch returns, so
	/// a declined or failed open leaves the previous value in place.
	/// </summary>
	public IReadOnlyList<string> LaunchedPaths { get; private set; } = [];

	/// <summary>
	/// The name "Other" counts as no slicer name. For example, SlicerName "Other" with a blank Name
	/// gives "slicer".
	/// </summary>
	public static string SlicerLabel(PrinterProfile profile)
	{
		if (!string.IsNullOrWhiteSpace(profile.SlicerName) && profile.SlicerName != "Other")
		{
			return profile.SlicerName;
		}

		return string.IsNullOrWhiteSpace(profile.Name) ? "slicer" : profile.Name;
	}

	public static string OpenLabel(PrinterProfile profile, int modelCount)
		=> modelCount <= 1 ? $"Open in {SlicerLabel(profile)}" : $"Open {modelCount:N0} in {SlicerLabel(profile)}";

	public static PrinterProfile? UsableDefault(IEnumerable<PrinterProfile> profiles)
	{
		// Only the first profile flagged IsDefault is considered; later default profiles are never
		// tried.
		var defaultProfile = profiles.FirstOrDefault(candidate => candidate.IsDefault);
		if (defaultProfile is null) return null;

		try
		{
			// Used only as a check: any exception from resolving the executable makes the default
			// unusable, so this returns null instead of throwing.
			SlicerProfileResolver.ResolveHandoffExecutable(defaultProfile);
			return defaultProfile;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static string TooBigForBedMessage(PrinterProfile profile, SlicerBed bed)
		=> $"These models need more room than the {bed.WidthMm:0.#} × {bed.DepthMm:0.#} mm bed of {profile.Name}, so some will be off the plate in {SlicerLabel(profile)}. " +
		   "Use Scale to fit in the 3D view, or send fewer models at once. Open anyway?";

	public static string ManyColorsMessage(int colorCount)
		=> $"At least one imported model contains {colorCount:N0} source colors. Snapmaker U1 has four physical toolheads, so colors above four must be reassigned or combined in Snapmaker Orca before slicing. Continue?";

    public async Task<bool> OpenAsync(
		PrinterProfile profile, IReadOnlyList<string> modelPaths,
		IReadOnlyDictionary<string, SlicerModelPlacement> placements, bool combineOntoOnePlate,
		Func<int, bool> confirmManyColors, Action<string> report,
		Func<SlicerBed, bool>? confirmTooBigForBed = null)
	{
		// Unlike UsableDefault, a resolution failure here is not caught and propagates to the
		// caller before any preparation work starts.
		var guiExecutable = SlicerProfileResolver.ResolveHandoffExecutable(profile);
		var slicer = profile.SlicerName;
		report(combineOntoOnePlate ? "Combining plate into one 3MF..." : "Preparing safe model imports...");
		// A bed is built only when both dimensions are positive. With no bed, the fit confirmation
		// below is skipped entirely.
		var bed = profile.BedWidthMm > 0 && profile.BedDepthMm > 0 ? new SlicerBed(profile.BedWidthMm, profile.BedDepthMm) : null;
		var prepared = combineOntoOnePlate
			? await _preparation.PrepareCombinedAsync(modelPaths, placements, CancellationToken.None, bed)
			: await _preparation.PrepareAsync(modelPaths, SlicerHandoffMode.SeparateModelsOnPlate, placements, CancellationToken.None, bed);

		// This color check applies to one slicer name only and asks only above four distinct
		// colors. Five colors calls confirmManyColors(5), and a false answer aborts before launch.
		if (slicer == "Snapmaker Orca" && prepared.DistinctColorIntentCount > 4 &&
			!confirmManyColors(prepared.DistinctColorIntentCount))
		{
			return false;
		}

		// An oversized plate still opens without asking when the profile has no bed size or the
		// caller passed no confirmation callback.
		if (!prepared.FitsBed && bed is not null && confirmTooBigForBed is not null && !confirmTooBigForBed(bed))
		{
			return false;
		}

		// Stable mode is forwarded to the launcher only for that slicer and only when the profile
		// enables it.
		var stableMode = slicer == "Snapmaker Orca" && profile.SnapmakerStableModeEnabled;
		// The message depends on the slicer and the prepared file count, but the launch call
		// itself is the same in every case.
		report(slicer switch
		{
			"Snapmaker Orca" when stableMode && prepared.ModelPaths.Count > 1 => "Opening Snapmaker Orca jobs one at a time...",
			"Creality Print" when prepared.ModelPaths.Count > 1 => "Opening Creality Print jobs gradually to reduce import memory spikes...",
			_ => "Opening desktop slicer..."
		});
		await _launcher.LaunchAsync(slicer, guiExecutable, prepared.ModelPaths, stableMode);
		LaunchedPaths = prepared.ModelPaths;
		return true;
	}

	/// <summary>
	/// Polls the slicer until its window titles show every launched model or until the timeout passes,
	/// reporting any slicer dialog that appears meanwhile (for example "Failed to load file...").
	/// </summary>
	public static async Task<bool> WaitUntilLoadedAsync(
		PrinterProfile profile, IReadOnlyList<string> launchedPaths, TimeSpan timeout,
		CancellationToken cancellationToken, Action<string?>? slicerAsks = null)
	{
		string processName;
		try
		{
			// The process name is the executable file name without extension, so a path ending in
			// "slicer.exe" is matched against processes named "slicer".
			processName = Path.GetFileNameWithoutExtension(SlicerProfileResolver.ResolveHandoffExecutable(profile));
		}
		catch (Exception)
		{
			return false;
		}

		// Two launched paths with the same file name in any case, such as "a/Part.3mf" and
		// "b/part.stl", collapse to one name "Part".
		var names = launchedPaths.Select(Path.GetFileNameWithoutExtension).OfType<string>().Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		if (processName.Length == 0 || names.Length == 0) return false;

		var started = DateTime.UtcNow;
		// Dialog handles already reported, so each dialog reaches slicerAsks once per wait. The
		// asking flag records whether the previous poll saw any dialog.
		var shownDialogs = new HashSet<nint>();
		var asking = false;
		while (DateTime.UtcNow - started < timeout)
		{
			var found = false;
			var processIds = new List<int>();
			var mainWindows = new List<nint>();
			foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
			{
				// Each Process snapshot is disposed after its title is read.
				using (process)
				{
					found = true;
					processIds.Add(process.Id);
					string title;
					try
					{
						title = process.MainWindowTitle;
						mainWindows.Add(process.MainWindowHandle);
					}
					catch (InvalidOperationException)
					{
						continue; // the slicer closed between the snapshot and the title read
					}

					// Succeeds as soon as one process title contains any one of the names. If
					// dialogs were being reported, slicerAsks(null) first signals that they are
					// gone.
					if (TitleShowsFile(title, names))
					{
						if (asking) slicerAsks?.Invoke(null);
						return true;
					}
				}
			}

			if (slicerAsks is not null && processIds.Count > 0)
			{
				// Dialogs are looked up only when a callback exists and at least one slicer
				// process was seen in this poll.
				var dialogs = SlicerWindows.Dialogs(processIds, mainWindows);
				// HashSet.Add returns false for a handle seen earlier, so only new dialogs are
				// focused and reported.
				foreach (var dialog in dialogs.Where(dialog => shownDialogs.Add(dialog.Handle)))
				{
					SlicerWindows.BringToFront(dialog.Handle);
					slicerAsks(dialog.Title);
				}

				// A null report is sent once on the poll where the dialogs disappear.
				if (asking && dialogs.Count == 0)
				{
					slicerAsks(null);
				}
				asking = dialogs.Count > 0;
			}

			// After 20 seconds with no process of that name, the wait gives up early; before that
			// it allows time for the slicer to start.
			if (!found && DateTime.UtcNow - started > TimeSpan.FromSeconds(20)) return false;
			// Polls every half second. Cancellation makes Task.Delay throw instead of returning
			// false.
			await Task.Delay(500, cancellationToken);
		}

		return false;
	}

	internal static bool TitleShowsFile(string windowTitle, IReadOnlyList<string> fileNames)
		=> fileNames.Any(name => windowTitle.Contains(name, StringComparison.OrdinalIgnoreCase));
}
