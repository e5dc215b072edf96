/*
 * Saves and restores the build-plate choice, an optional custom size plus a selected index, as
 * JSON in the local application data folder. Load never throws: a missing or unreadable file gives
 * index 5 with no custom size, and stored values are normalized as they are read. Save writes the
 * whole file to a temporary path first, then moves it into place and ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace ModelLibrary.App.Services;

internal sealed record BuildPlatePreference(
    BuildPlateSize? CustomSize,
    int SelectedIndex,
    int PresetListVersion = 1);

internal static class BuildPlatePreferenceStore
{
    private const int CurrentPresetListVersion = 1;

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ModelLibrary",
        "build-plate.json");

    internal static BuildPlatePreference Load() => Load(FilePath);

    internal static BuildPlatePreference Load(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new BuildPlatePreference(null, 5, CurrentPresetListVersion);
            }

            var json = File.ReadAllText(filePath);
            using var document = JsonDocument.Parse(json);
            // Checked on the raw JSON because deserializing fills a missing version with its
            // default of 1, which would make an older file look current.
            var isLegacyPreference = !document.RootElement.TryGetProperty(
                nameof(BuildPlatePreference.PresetListVersion),
                out _);
            var preference = JsonSerializer.Deserialize<BuildPlatePreference>(json);
            // A custom size that fails its own validity check is dropped, as if it had never been
            // saved.
            var customSize = preference?.CustomSize is not null && preference.CustomSize.IsValid
                ? preference.CustomSize
                : null;
            var selectedIndex = preference?.SelectedIndex ?? 5;
            if (isLegacyPreference && selectedIndex is >= 5 and <= 7)
            {
                // Preferences saved before the preset list was versioned use
                // the older index space, which is one position lower here.
                selectedIndex++;
            }

            // Valid indices are 0 to 8, and 8 needs a custom size. For example, a legacy 7 becomes
            // 8 above and, with no valid custom size, falls back to 5.
            if (selectedIndex is < 0 or > 8 || (selectedIndex == 8 && customSize is null))
            {
                selectedIndex = 5;
            }

            return new BuildPlatePreference(customSize, selectedIndex, CurrentPresetListVersion);
        }
        catch
        {
            return new BuildPlatePreference(null, 5, CurrentPresetListVersion);
        }
    }

    internal static void Save(BuildPlatePreference preference) => Save(preference, FilePath);

    internal static void Save(BuildPlatePreference preference, string filePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temporaryPath = filePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(preference));
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        catch
        {
            // The preference is a convenience. Failing to persist it must never
            // interrupt the application.
        }
    }

}
