/*
 * Lists update check results: up to date, update available, or failed.
 */
namespace ModelLibrary.App.Updates;

internal enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    CheckFailed
}
