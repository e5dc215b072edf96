/*
 * Writes a JSON snapshot of a failed slicer run. It records the profile's slicer settings and
 * paths, the executable's file and product versions, and the exit code, arguments and captured
 * output when the failure is a SlicerProcessException. It also records the operating system,
 * architecture, adapter entries read from the registry on Windows, model size and time, and recent
 * crash dumps. The report goes to LocalApplicationData/ModelLibrary/SlicerDiagnostics unless a
 * folder is given. Any failure other than cancellation returns null instead of throwing.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ModelLibrary.Printing.Slicers;

internal static class SlicerDiagnosticReport
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

    public static async Task<string?> WriteAsync(
        Profiles.PrinterProfile profile,
        string modelPath,
        string outputPath,
        Exception exception,
        CancellationToken cancellationToken = default,
        string? reportDirectory = null)
    {
        try
        {
            reportDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", "SlicerDiagnostics");
            Directory.CreateDirectory(reportDirectory);
            var executable = profile.SlicerExecutablePath;
            // Version and model details are read only for files that exist; otherwise those report
            // fields serialize as null.
            var executableVersion = File.Exists(executable) ? FileVersionInfo.GetVersionInfo(executable) : null;
            var model = File.Exists(modelPath) ? new FileInfo(modelPath) : null;
            // For any other exception type, the exit code, arguments and both output streams stay
            // null.
            var processException = exception as SlicerProcessException;
            var report = new
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                profile.SlicerName,
                profile.SnapmakerStableModeEnabled,
                Executable = executable,
                ExecutableVersion = executableVersion?.FileVersion,
                ExecutableProductVersion = executableVersion?.ProductVersion,
                ExitCode = processException?.ExitCode,
                Arguments = processException?.Arguments,
                StandardOutput = Limit(processException?.StandardOutput),
                StandardError = Limit(processException?.StandardError),
                RecordedException = exception.ToString(),
                OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                ProcessorIdentifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"),
                GraphicsAdapters = ReadGraphicsAdapters(),
                ModelPath = modelPath,
                ModelBytes = model?.Length,
                ModelModifiedUtc = model?.LastWriteTimeUtc,
                OutputPath = outputPath,
                profile.MachineProfilePath,
                profile.ProcessProfilePath,
                profile.SlicerConfigPath,
                profile.FilamentConfigPath,
                RecentCrashDumps = FindRecentCrashDumps(executable)
            };
            // Every report, whichever adapter wrote it, gets this fixed prefix, a UTC timestamp to
            // the second and a GUID, so two failures in the same second still get separate files.
            var path = Path.Combine(reportDirectory, $"snapmaker-orca-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
            await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(report, Options), cancellationToken);
            return path;
        }
        catch (Exception diagnosticException) when (diagnosticException is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only the last 32000 characters, so a 50000-character log keeps characters 18000
    /// onward; null and shorter text pass through.
    /// </summary>
    private static string? Limit(string? value) => value is { Length: > 32000 } text ? text[^32000..] : value;

    /// <summary>
    /// On Windows only, reads the registry key opened below and records each entry's driver
    /// description, version, provider and date.
    /// </summary>
    private static IReadOnlyList<object> ReadGraphicsAdapters()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        var adapters = new List<object>();
        try
        {
            using var display = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (display is null)
            {
                return adapters;
            }

            // Only subkeys with four-digit names such as 0000 or 0001 are read, and entries
            // without a DriverDesc are skipped.
            foreach (var childName in display.GetSubKeyNames().Where(value => value.Length == 4 && value.All(char.IsDigit)))
            {
                using var child = display.OpenSubKey(childName);
                var name = child?.GetValue("DriverDesc")?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                adapters.Add(new
                {
                    Name = name,
                    DriverVersion = child?.GetValue("DriverVersion")?.ToString(),
                    Provider = child?.GetValue("ProviderName")?.ToString(),
                    DriverDate = child?.GetValue("DriverDate")?.ToString()
                });
            }
        }
        catch (Exception)
        {
        }

        // A registry error ends the scan but keeps the entries already collected.
        return adapters;
    }

    /// <summary>
    /// Returns up to five .dmp files from LocalApplicationData/CrashDumps whose names start with
    /// the executable's file name and that were written in the last seven days, newest first. Any
    /// error gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> FindRecentCrashDumps(string executable)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CrashDumps");
            if (!Directory.Exists(directory))
            {
                return [];
            }

            var name = Path.GetFileName(executable);
            return Directory.EnumerateFiles(directory, name + "*.dmp")
                .Where(path => File.GetLastWriteTimeUtc(path) >= DateTime.UtcNow.AddDays(-7))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(5)
                .ToArray();
        }
        catch (Exception)
        {
            return [];
        }
    }
}
