/*
 * Plain records that carry a printer's live status, its file listings and past print jobs; most
 * fields are nullable, so a connector can leave out values the printer does not report.
 */
namespace ModelLibrary.Printing.Connections;

public sealed record PrinterStatus(
    string? State,
    string? CurrentJob,
    double? ProgressPercent,
    double? NozzleTemperatureC,
    double? NozzleTargetC,
    double? BedTemperatureC,
    double? BedTargetC,
    TimeSpan? PrintTime,
    TimeSpan? TimeRemaining);

public sealed record PrinterFile(
    string Path,
    long? SizeBytes,
    DateTimeOffset? ModifiedUtc,
    bool IsDirectory = false)
{
    /// <summary>
    /// Directories get a trailing slash, so a folder path "models" displays as "models/", while
    /// file paths display unchanged.
    /// </summary>
    public string DisplayName => IsDirectory ? Path + "/" : Path;
}

public sealed record PrintHistoryEntry(
    string? JobId,
    string? FileName,
    string? State,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? FinishedUtc,
    TimeSpan? PrintTime);
