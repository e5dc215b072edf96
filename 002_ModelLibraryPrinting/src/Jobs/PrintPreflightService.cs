using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Jobs;

/// <summary>
/// Checks a sliced job against the profile's build volume and the printer's state before upload.
/// </summary>
public static class PrintPreflightService
{
    /// <summary>
    /// A busy printer or a print larger than the build volume is an error; a file whose size
    /// cannot be read (a 3MF or binary G-code) gets a warning, because it was not checked.
    /// </summary>
    public static PreflightResult Validate(PrinterProfile profile, GCodeMetadata metadata, bool printerBusy)
    {
        var issues = new List<PreflightIssue>();
        if (printerBusy)
            issues.Add(new(PreflightSeverity.Error, "The printer is busy with another job."));
        if (metadata.WidthMm is null || metadata.DepthMm is null || metadata.MaxZ is null)
            issues.Add(new(PreflightSeverity.Warning, "The print size could not be read from this file, so it was not checked against the build volume."));
        if (metadata.WidthMm > profile.BedWidthMm || metadata.DepthMm > profile.BedDepthMm)
            issues.Add(new(PreflightSeverity.Error, $"The print ({metadata.WidthMm:0.#} × {metadata.DepthMm:0.#} mm) is larger than the {profile.BedWidthMm:0.#} × {profile.BedDepthMm:0.#} mm bed."));
        if (metadata.MaxZ > profile.BuildHeightMm)
            issues.Add(new(PreflightSeverity.Error, $"The print ({metadata.MaxZ:0.#} mm) is taller than the {profile.BuildHeightMm:0.#} mm build height."));
        return new PreflightResult(issues);
    }
}
