/*
 * Slices a model with the OrcaSlicer command line. It checks the profile, refuses an STL that
 * lacks machine or process profiles, and creates the output folder. It then launches the slicer
 * with orient, arrange, ensure-on-bed and slice flags plus any settings and filament files.
 * Finally, it asks SlicerProcessRunner for the G-code produced in that folder; process errors are
 * not caught here.
 */
namespace ModelLibrary.Printing.Slicers;

public sealed class OrcaSlicerAdapter : ISlicerAdapter
{
    public string Name => "OrcaSlicer";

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
        // The run's start time is handed to FindGeneratedGCode together with the folder and the
        // requested output path.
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
            arguments.AddRange(["--load-filaments", string.Join(';', filaments)]);
        }

        // The model path is always the final argument, after every flag and loaded profile.
        arguments.Add(modelPath);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
    }
}
