/*
 * Printing is allowed when no issue has Error severity, including when there are no issues.
 */
namespace ModelLibrary.Printing.Jobs;

public sealed record PreflightIssue(PreflightSeverity Severity, string Message);

public sealed record PreflightResult(IReadOnlyList<PreflightIssue> Issues)
{
    public bool CanPrint => Issues.All(issue => issue.Severity != PreflightSeverity.Error);
}
