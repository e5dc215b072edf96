/*
 * Declares one cancellable asynchronous fetch of the latest update manifest.
 */
namespace ModelLibrary.App.Updates;

internal interface IUpdateCheckClient
{
    Task<UpdateManifest> GetLatestAsync(CancellationToken cancellationToken);
}
