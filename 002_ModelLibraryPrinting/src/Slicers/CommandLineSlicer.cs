/*
 * Turns a printer profile into a slicer run. CommandLineSlicer asks SlicerAdapterFactory for the
 * adapter that matches the profile's slicer name and forwards the call. Each adapter builds that
 * slicer's argument list, starts it through SlicerProcessRunner and returns a G-code path. The
 * Creality Print family adds recovery and a diagnostic report on failure, and the CuraEngine
 * family checks the exact output path. The custom adapter fills a user template and splits it into
 * arguments.
 */
using ModelLibrary.Printing.Profiles;
using System.Text;

namespace ModelLibrary.Printing.Slicers;

public sealed class CommandLineSlicer
{
    /// <summary>
    /// Returns an empty string whatever slicer name is passed.
    /// </summary>
    public static string DefaultTemplate(string slicerName) => string.Empty;

    public Task<string> SliceAsync(
        PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
        => CreateAdapter(profile).SliceAsync(profile, modelPath, outputPath, cancellationToken);

    /// <summary>
    /// A new adapter comes from the factory on every call, and the adapters keep no fields, so
    /// nothing carries over between slices.
    /// </summary>
    internal static ISlicerAdapter CreateAdapter(PrinterProfile profile) => SlicerAdapterFactory.Create(profile.SlicerName);
}

/// <summary>
/// Creality Print adapter; unlike the others it tries to recover usable output and writes a
/// diagnostic report when the slicer fails. Snapmaker Orca runs the same way.
/// </summary>
public class CrealityPrintAdapter : ISlicerAdapter
{
    public virtual string Name => "Creality Print";

    /// <summary>
    /// Only Creality Print is given --allow-newer-file.
    /// </summary>
    protected virtual bool AllowNewerFile => true;

    /// <summary>
    /// Follows the same flow as the Orca-style adapters, except that a failed run, other than a
    /// cancellation, is caught. The method then searches for fresh G-code and writes a diagnostic
    /// report before choosing whether to return or throw.
    /// </summary>
    public async Task<string> SliceAsync(
        PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        SlicerProfileResolver.Validate(profile, modelPath);
        var configs = SlicerProfileResolver.MachineAndProcessProfiles(profile);
        if (configs.Count == 0 && Path.GetExtension(modelPath).Equals(".stl", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{Name} needs exported machine and process profiles to slice an STL safely.");
        }

        var filaments = SlicerProfileResolver.FilamentProfiles(profile);
        var outputDirectory = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(outputDirectory);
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
        // Added only for .3mf models and only while AllowNewerFile is true: model.3MF on Creality
        // Print gets it, model.stl does not, and Snapmaker Orca never does.
        if (AllowNewerFile && Path.GetExtension(modelPath).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add("--allow-newer-file");
        }

        if (configs.Count > 0)
        {
            arguments.AddRange(["--load-settings", string.Join(';', configs)]);
        }

        if (filaments.Count > 0)
        {
            arguments.AddRange(["--load-filaments", string.Join(';', filaments)]);
        }

        arguments.Add(modelPath);

        try
        {
            await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
            return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Recovery runs first, and the report is written even when recovery finds a file, so a
            // recovered slice still leaves a report behind.
            var recoveredPath = SlicerProcessRunner.TryRecoverGeneratedGCode(
                outputDirectory,
                startedUtc,
                outputPath);
            var diagnosticPath = await SlicerDiagnosticReport.WriteAsync(
                profile,
                modelPath,
                outputPath,
                exception,
                cancellationToken);
            // A recovered file takes the place of the error, and the caught exception is not
            // rethrown.
            if (recoveredPath is not null)
            {
                return recoveredPath;
            }

            // WriteAsync returns null when the report could not be written, and in that case the
            // message ends with no report path.
            var diagnosticMessage = diagnosticPath is null
                ? string.Empty
                : $" Diagnostic report: {diagnosticPath}";
            throw new InvalidOperationException(
                $"{Name} automatic slicing failed. Try opening this model in {Name} if its installed CLI cannot process the project.{diagnosticMessage}",
                exception);
        }
    }
}

/// <summary>
/// Snapmaker Orca in a separate headless process, with the Creality Print adapter's recovery and
/// diagnostic report.
/// </summary>
public sealed class SnapmakerOrcaAdapter : CrealityPrintAdapter
{
    public override string Name => "Snapmaker Orca";

    protected override bool AllowNewerFile => false;
}

public class CuraEngineAdapter : ISlicerAdapter
{
    public virtual string Name => "Ultimaker Cura";

    protected virtual string Engine => "CuraEngine";

    public async Task<string> SliceAsync(
        PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        SlicerProfileResolver.Validate(profile, modelPath);
        var definitions = SlicerProfileResolver.MachineAndProcessProfiles(profile);
        // Unlike the Orca-style adapters, this check applies to every model type, not only STL.
        if (definitions.Count == 0)
        {
            throw new InvalidOperationException($"{Engine} requires a machine-definition JSON file.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var arguments = new List<string> { "slice" };
        // Each definition gets its own -j flag in resolver order, so a.json and b.json become -j
        // a.json -j b.json.
        foreach (var definition in definitions)
        {
            arguments.AddRange(["-j", definition]);
        }

        // -o names the exact output file, so no timestamp search follows; whether that file exists
        // is the only success check.
        arguments.AddRange(["-l", modelPath, "-o", outputPath]);
        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        if (!File.Exists(outputPath))
        {
            throw new InvalidOperationException($"{Engine} did not create the expected G-code file.");
        }

        return outputPath;
    }
}

/// <summary>
/// The LunarSlicer engine bundled with Snapmaker Luban takes CuraEngine's arguments.
/// </summary>
public sealed class SnapmakerLubanAdapter : CuraEngineAdapter
{
    public override string Name => "Snapmaker Luban";

    /// <summary>
    /// Only the engine name in error messages changes; the inherited SliceAsync builds the same
    /// arguments.
    /// </summary>
    protected override string Engine => "LunarSlicer";
}

public sealed class CustomSlicerAdapter : ISlicerAdapter
{
    public string Name => "Other";

    /// <summary>
    /// Skips SlicerProfileResolver.Validate; the template alone decides what the slicer receives.
    /// </summary>
    public async Task<string> SliceAsync(
        PrinterProfile profile,
        string modelPath,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.SlicerArgumentsTemplate))
        {
            throw new InvalidOperationException(
                "Enter an arguments template for this custom slicer.");
        }

        var outputDirectory = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(outputDirectory);
        var startedUtc = DateTime.UtcNow;
        // When no config path is set, {config} is replaced with nothing and only the template's
        // surrounding text remains.
        var config = string.IsNullOrWhiteSpace(profile.SlicerConfigPath)
            ? string.Empty
            : profile.SlicerConfigPath;
        // Placeholders match case-insensitively and are replaced before splitting, so a path with
        // spaces stays one argument only when the template quotes it. With output out dir\a.gcode,
        // -o "{output}" gives one argument, while -o {output} gives two.
        var arguments = ParseArguments(
            profile.SlicerArgumentsTemplate
                .Replace("{model}", modelPath, StringComparison.OrdinalIgnoreCase)
                .Replace("{output}", outputPath, StringComparison.OrdinalIgnoreCase)
                .Replace("{outputDir}", outputDirectory, StringComparison.OrdinalIgnoreCase)
                .Replace("{config}", config, StringComparison.OrdinalIgnoreCase));

        await SlicerProcessRunner.RunAsync(profile.SlicerExecutablePath, arguments, cancellationToken);
        return SlicerProcessRunner.FindGeneratedGCode(outputDirectory, startedUtc, outputPath);
    }

    /// <summary>
    /// Splits on whitespace outside double quotes; quote characters toggle quoting and are dropped,
    /// and there is no escape for a literal quote. For example, --load "a b.ini"   x yields --load,
    /// a b.ini and x. An empty "" adds nothing, and runs of spaces give no empty entries.
    /// </summary>
    private static IReadOnlyList<string> ParseArguments(string arguments)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;

        foreach (var character in arguments)
        {
            if (character == '"')
            {
                quoted = !quoted;
                continue;
            }

            if (char.IsWhiteSpace(character) && !quoted)
            {
                if (current.Length > 0)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(character);
        }

        // Flushes the last token, since no separator follows it.
        if (current.Length > 0)
        {
            values.Add(current.ToString());
        }

        return values;
    }
}
