/*
 * Slices a model with the Bambu Studio command line. It validates the profile, refuses an STL that
 * has no machine or process profiles, and makes sure the output folder exists. It then runs the
 * executable with orient, arrange and slice flags plus any loaded settings, and asks
 * SlicerProcessRunner for the G-code file. Unlike the Orca-style adapters, it passes no
 * --ensure-on-bed flag.
 */
namespace ModelLibrary.Printing.Slicers;

public sealed class BambuStudioAdapter : ISlicerAdapter
{
    public string Name => "Bambu Studio";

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
        // Recorded before the process starts and handed, with the output folder and requested
        // path, to FindGeneratedGCode once the run ends.
        var startedUtc = DateTime.UtcNow;

        var arguments = new List<string>
        {
            "--debug", "2",
            "--orient", "1",
            "--arrange", "1",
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

        arguments.Add(modelPath);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
    }
}
