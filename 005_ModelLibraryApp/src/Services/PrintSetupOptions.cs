/*
 * Holds the fixed choice lists for print setups. It also builds the setup a model starts with from
 * its saved setup, the most recent setup and a slicer hand-off.
 */
using ModelLibrary.Core.Models;

namespace ModelLibrary.App.Services;

/// <summary>Choice lists shared between the pre-print dialog and persisted setups.</summary>
internal static class PrintSetupOptions
{
    public static readonly IReadOnlyList<string> Materials = ["PLA", "PLA+", "PETG", "ABS", "ASA", "TPU", "PLA-CF", "PETG-CF", "Nylon (PA)", "PC", "Other"];
    public static readonly IReadOnlyList<string> Finishes = ["Standard", "Matte", "Silk", "Glow", "Translucent"];
    public static readonly IReadOnlyList<string> Slicers = [
        "Bambu Studio", "OrcaSlicer", "PrusaSlicer", "Ultimaker Cura", "Creality Print", "Snapmaker Orca",
        "Snapmaker Luban", "Anycubic Slicer Next", "Elegoo Slicer", "Flash Studio", "QIDI Slicer", "Infimech-orca"
    ];
    public static readonly IReadOnlyList<string> AiAssistants = ["Claude", "ChatGPT", "Gemini"];

    /// <summary>
    /// The default arm covers the first assistant in the list and any other or differently cased
    /// name.
    /// </summary>
    public static Uri ChatUrl(string aiAssistant) => aiAssistant switch
    {
        "ChatGPT" => new("https://chatgpt.com/"),
        "Gemini" => new("https://gemini.google.com/app"),
        _ => new("https://claude.ai/new")
    };

    public static ModelPrintSetup CreateInitial(ModelItem model, ModelPrintSetup? saved, ModelPrintSetup? mostRecent, string? handoffSlicer)
    {
        // The most recent assistant wins over the saved one. Apart from that, a saved setup is
        // reused as it is, with only its file path refreshed.
        var assistant = mostRecent?.AiAssistant ?? saved?.AiAssistant ?? AiAssistants[0];
        if (saved is not null)
            return saved with { FilePath = model.FilePath, AiAssistant = assistant };

        // A blank or "Other" hand-off falls back to the most recent slicer, then to an empty
        // string. For example, an "Other" hand-off after an OrcaSlicer setup yields OrcaSlicer.
        var slicer = !string.IsNullOrWhiteSpace(handoffSlicer) && handoffSlicer != "Other"
            ? handoffSlicer
            : mostRecent?.Slicer ?? string.Empty;
        return new ModelPrintSetup(model.FilePath, model.Name, mostRecent?.FilamentBrand ?? string.Empty,
            mostRecent?.Material ?? Materials[0], mostRecent?.Finish ?? Finishes[0],
            string.Empty, slicer, assistant, DateTime.UtcNow);
    }
}
