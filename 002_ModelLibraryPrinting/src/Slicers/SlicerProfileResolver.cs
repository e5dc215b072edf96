using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// Reads the slicer paths of a profile: the executables to run and the settings files to load.
/// </summary>
public static class SlicerProfileResolver
{
    /// <summary>
    /// Checks before a command-line run that the slicer executable and the model exist; the
    /// messages are shown to the user as they are.
    /// </summary>
    public static void Validate(PrinterProfile profile, string modelPath)
    {
        if (string.IsNullOrWhiteSpace(profile.SlicerExecutablePath))
        {
            throw new InvalidOperationException("Select the slicer's command-line executable in the printer profile.");
        }

        if (!File.Exists(profile.SlicerExecutablePath))
        {
            throw new FileNotFoundException("The slicer's command-line executable was not found.", profile.SlicerExecutablePath);
        }

        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Selected model file was not found.", modelPath);
        }
    }

    /// <summary>
    /// The machine profile, the process profile, then the additional settings, which hold several
    /// paths separated by semicolons; blank entries are dropped.
    /// </summary>
    public static IReadOnlyList<string> MachineAndProcessProfiles(PrinterProfile profile)
        => [.. Paths(profile.MachineProfilePath), .. Paths(profile.ProcessProfilePath), .. Paths(profile.SlicerConfigPath)];

    /// <summary>
    /// The filament profiles, several paths separated by semicolons.
    /// </summary>
    public static IReadOnlyList<string> FilamentProfiles(PrinterProfile profile) => Paths(profile.FilamentConfigPath);

    /// <summary>
    /// The program a desktop hand-off starts: the desktop executable when one is set, otherwise
    /// the command-line one. The chosen file must exist.
    /// </summary>
    public static string ResolveHandoffExecutable(PrinterProfile profile)
    {
        var executable = string.IsNullOrWhiteSpace(profile.SlicerGuiExecutablePath)
            ? profile.SlicerExecutablePath.Trim()
            : profile.SlicerGuiExecutablePath.Trim();
        if (string.IsNullOrWhiteSpace(executable))
        {
            throw new InvalidOperationException("Select an installed desktop slicer executable for this profile.");
        }

        if (!File.Exists(executable))
        {
            throw new FileNotFoundException($"The slicer executable was not found: {executable}", executable);
        }

        return executable;
    }

    private static string[] Paths(string? value)
        => (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
