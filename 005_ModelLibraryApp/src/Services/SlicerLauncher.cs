using System.Diagnostics;
using System.IO;

namespace ModelLibrary.App.Services;

/// <summary>
/// Starts a desktop slicer with model files on its command line, paced the way each slicer copes
/// with them.
/// </summary>
internal sealed class SlicerLauncher
{
	/// <summary>How long Snapmaker Orca in stable mode may take to show one job before the next is sent anyway.</summary>
	private static readonly TimeSpan StableModeJobTimeout = TimeSpan.FromSeconds(60);

	/// <summary>The pause between files sent to Creality Print, which keeps its import memory down.</summary>
	private static readonly TimeSpan GradualPause = TimeSpan.FromSeconds(3);

	public async Task LaunchAsync(string slicerName, string guiExecutable, IReadOnlyList<string> modelPaths, bool stableMode)
	{
		if (modelPaths.Count == 0)
		{
			return;
		}

		if (slicerName == "Snapmaker Orca" && stableMode)
		{
			// One job at a time: the next file is sent only once the slicer's window shows the one
			// before it.
			foreach (var path in modelPaths)
			{
				Start(guiExecutable, [path]);
				await WaitForTitleAsync(guiExecutable, path);
			}
			return;
		}

		if (slicerName == "Creality Print")
		{
			for (var index = 0; index < modelPaths.Count; index++)
			{
				if (index > 0)
				{
					await Task.Delay(GradualPause);
				}
				Start(guiExecutable, [modelPaths[index]]);
			}
			return;
		}

		// Every other slicer takes all files in one start.
		Start(guiExecutable, modelPaths);
	}

	private static void Start(string executable, IEnumerable<string> modelPaths)
	{
		var startInfo = new ProcessStartInfo(executable)
		{
			UseShellExecute = false,
			WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty
		};
		// ArgumentList quotes each path, so spaces in folder names are safe.
		foreach (var path in modelPaths)
		{
			startInfo.ArgumentList.Add(path);
		}
		Process.Start(startInfo)?.Dispose();
	}

	private static async Task WaitForTitleAsync(string executable, string modelPath)
	{
		var processName = Path.GetFileNameWithoutExtension(executable);
		string[] names = [Path.GetFileNameWithoutExtension(modelPath)];
		var started = DateTime.UtcNow;
		while (DateTime.UtcNow - started < StableModeJobTimeout)
		{
			await Task.Delay(500);
			foreach (var process in Process.GetProcessesByName(processName))
			{
				using (process)
				{
					try
					{
						if (SlicerHandoff.TitleShowsFile(process.MainWindowTitle, names))
						{
							return;
						}
					}
					catch (InvalidOperationException)
					{
						// The process ended between the lookup and the title read.
					}
				}
			}
		}
	}
}
