/*
 * Slices a model with the Flash Studio command line, following the Orca-style argument pattern. It
 * validates the profile, blocks an STL when no machine or process profiles resolve, and creates
 * the output folder. It then runs with orient, arrange, ensure-on-bed and slice flags and returns
 * the G-code path that SlicerProcessRunner finds in that folder. Any exception from the run is
 * left to the caller.
 */
namespace ModelLibrary.Printing.Slicers;

public sealed class FlashForgeFlashStudioAdapter : ISlicerAdapter
{
    public string Name => "Flash Studio";

    public async Task<string> SliceAsync(
        Profiles.PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        SlicerProfileResolver.Validate(profile, modelPath);
        var configs = SlicerProfileResolver.MachineAndProcessProfiles(profile);
        if (configs.Count == 0 && Path.GetExtension(modelPath).Equals(".stl", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{Name} needs machine and process profiles to slice an STL safely.");
        }

        var filaments = SlicerProfileResolver.FilamentProfiles(profile);
        var outputDirectory = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(outputDirectory);
        // Captured before launch and passed to FindGeneratedGCode along with the output folder and
        // requested path.
        var startedUtc = DateTime.UtcNow;

        var arguments = new List<string>
        {
            "--debug", "2",
            "--orient", "1",
            "--arrange", "1",
            "--ensure-on-bed",
            "--slice", "0",
            "--outputdir", outputDirectory
        };
        if (configs.Count > 0)
        {
            arguments.AddRange(["--load-settings", string.Join(';', configs)]);
        }

        if (filaments.Count > 0)
        {
            // Filament files also share a single semicolon-joined argument and are left out
            // entirely when none resolve.
            arguments.AddRange(["--load-filaments", string.Join(';', filaments)]);
        }

        arguments.Add(modelPath);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
    }
}
