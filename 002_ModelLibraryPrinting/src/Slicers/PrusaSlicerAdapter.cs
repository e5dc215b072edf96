/*
 * Slices with PrusaSlicer. After validation and a check that the model file exists, each resolved
 * profile is loaded with its own --load flag, and the G-code is exported straight to the requested
 * path. That file's existence is the only success check. An empty profile list is allowed for any
 * model type.
 */
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Slicers;

public sealed class PrusaSlicerAdapter : ISlicerAdapter
{
    public string Name => "PrusaSlicer";

    public async Task<string> SliceAsync(
        PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        SlicerProfileResolver.Validate(profile, modelPath);
        ValidateInput(modelPath, outputPath);
        var arguments = new List<string>();
        foreach (var profilePath in SlicerProfileResolver.MachineAndProcessProfiles(profile))
        {
            arguments.AddRange(["--load", profilePath]);
        }

        arguments.AddRange(["--export-gcode", "--output", outputPath, modelPath]);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        if (!File.Exists(outputPath))
        {
            throw new InvalidOperationException("PrusaSlicer did not create the expected G-code file.");
        }

        return outputPath;
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing model and creates the output folder, both before
    /// the slicer starts.
    /// </summary>
    private static void ValidateInput(string modelPath, string outputPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Selected model file was not found.", modelPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
    }
}
