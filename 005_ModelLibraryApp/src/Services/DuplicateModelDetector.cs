using ModelLibrary.Core.Models;

namespace ModelLibrary.App.Services;

/// <summary>
/// Confidence is formatted as a percentage in the title, so it is expected in the range 0 to 1.
/// </summary>
internal sealed record DuplicateModelGroup(
    DuplicateMatchKind Kind,
    double Confidence,
    IReadOnlyList<ModelItem> Models)
{
    public string Title => Kind switch
    {
        DuplicateMatchKind.ExactFile => "EXACT / RENAMED COPY",
        DuplicateMatchKind.IdenticalGeometry => "IDENTICAL GEOMETRY",
        _ => $"SIMILAR GEOMETRY · {Confidence:P0}"
    };

    public string Description => Kind switch
    {
        DuplicateMatchKind.ExactFile =>
            "The file contents are byte-for-byte identical, even if the names or folders differ.",
        DuplicateMatchKind.IdenticalGeometry =>
            "The mesh has the same shape and size after ignoring position, vertex order, and triangle order.",
        _ => "The normalized dimensions and shape distributions are highly similar. Review these before removing anything."
    };
}

/// <summary>
/// Processed counts up toward Total while Stage and CurrentFile describe the work in progress.
/// </summary>
internal sealed record DuplicateDetectionProgress(
    int Processed,
    int Total,
    string Stage,
    string CurrentFile);

internal sealed record DuplicateDetectionResult(
    IReadOnlyList<DuplicateModelGroup> Groups,
    int FilesAnalyzed,
    int FilesSkipped);
