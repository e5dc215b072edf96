/*
 * Declares one cancellable trial-status check that takes an optional token and an installation id.
 */
namespace ModelLibrary.App.Licensing;

internal interface ITrialClient
{
    Task<TrialServerStatus> CheckAsync(
        string? token,
        string installationId,
        CancellationToken cancellationToken);
}
