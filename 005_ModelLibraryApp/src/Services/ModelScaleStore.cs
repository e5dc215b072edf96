/*
 * Keeps per-model scale factors in a JSON dictionary under local application data, and the
 * overloads without a path use a fixed file. Load drops entries that ModelScaling rejects as
 * invalid or as identity, so unscaled models have no entry. A read or parse failure yields
 * whatever was collected, usually an empty dictionary. Save writes a temporary file and moves it
 * over the target, ignoring errors.
 */
using System.IO;
using System.Text.Json;
using ModelLibrary.Rendering.Scene;

namespace ModelLibrary.App.Services;

/// <summary>Per-model scale settings, persisted in app local data.</summary>
internal static class ModelScaleStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ModelLibrary", "model-scales.json");

    internal static Dictionary<string, double> Load() => Load(FilePath);

    internal static Dictionary<string, double> Load(string filePath)
    {
        // Keys compare case-insensitively, so file entries that differ only in case collapse to
        // the last one enumerated.
        var scales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(filePath)) return scales;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(filePath));
            if (loaded is null) return scales;
            foreach (var (path, scale) in loaded)
                if (ModelScaling.IsValid(scale) && !ModelScaling.IsIdentity(scale)) scales[path] = scale;
        }
        catch { }
        return scales;
    }

    internal static void Save(IReadOnlyDictionary<string, double> scales) => Save(scales, FilePath);

    internal static void Save(IReadOnlyDictionary<string, double> scales, string filePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(scales));
            File.Move(tmp, filePath, overwrite: true);
        }
        catch { /* scale persistence is best-effort */ }
    }
}
