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
