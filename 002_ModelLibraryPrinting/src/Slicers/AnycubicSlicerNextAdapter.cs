/*
 * Slices one model by checking the printer profile, building a command line for the profile's
 * slicer executable with its resolved machine, process and filament files, running that process,
 * and then returning the G-code found in the output directory.
 */
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Slicers;

public sealed class AnycubicSlicerNextAdapter : ISlicerAdapter
{
    public string Name => "Anycubic Slicer Next";

    public async Task<string> SliceAsync(PrinterProfile profile, string modelPath, string outputPath, CancellationToken cancellationToken = default)
    {
        SlicerProfileResolver.Validate(profile, modelPath);
        var machineProfiles = SlicerProfileResolver.MachineAndProcessProfiles(profile);
        // An STL is refused when no machine or process profiles resolve, while other model formats
        // may still slice with the slicer's own settings.
        if (machineProfiles.Count == 0 && Path.GetExtension(modelPath).Equals(".stl", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Name + " needs machine and process profiles to slice an STL safely.");
        var filamentProfiles = SlicerProfileResolver.FilamentProfiles(profile);
        var outputDirectory = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(outputDirectory);
        // Taken before the process starts and passed to FindGeneratedGCode with the output
        // directory.
        var startedUtc = DateTime.UtcNow;
        var arguments = new List<string> { "--debug", "2", "--orient", "1", "--arrange", "1", "--ensure-on-bed", "--slice", "0", "--outputdir", outputDirectory };
        if (machineProfiles.Count > 0)
            arguments.AddRange(["--load-settings", string.Join(';', machineProfiles)]);
        if (filamentProfiles.Count > 0)
            arguments.AddRange(["--load-filaments", string.Join(';', filamentProfiles)]);
        arguments.Add(modelPath);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
    }
}
