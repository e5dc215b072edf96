using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Jobs;

public enum PreflightSeverity { Information, Warning, Error }

/// <summary>
/// Lifecycle of a queued print, from Pending through slicing and upload to one of the final states.
/// </summary>
public enum PrintQueueState
{
    Pending,
    Slicing,
    Ready,
    Uploading,
    Uploaded,
    Printing,
    Completed,
    Failed,
    Canceled
}

/// <summary>
/// One model waiting in the print queue for the printer profile it was added with.
/// </summary>
public sealed class PrintQueueJob
{
    public Guid PrinterProfileId { get; set; }
    public string ModelPath { get; set; } = string.Empty;
    public PrintQueueState State { get; set; } = PrintQueueState.Pending;
}
