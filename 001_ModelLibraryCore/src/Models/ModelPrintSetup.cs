namespace ModelLibrary.Core.Models;

/// <summary>
/// User-entered print context for one model. All fields besides the file
/// path are optional text; <see cref="UpdatedUtc"/> tracks when the context
/// last changed.
/// </summary>
public sealed record ModelPrintSetup(
    string FilePath,
    string? ModelName,
    string? FilamentBrand,
    string? Material,
    string? Finish,
    string? Color,
    string? Slicer,
    string? AiAssistant,
    DateTime UpdatedUtc);
