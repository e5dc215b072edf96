/*
 * Declares three cancellable asynchronous license calls: activating a key for a device name, and
 * validating or deactivating it for an instance id.
 */
namespace ModelLibrary.App.Licensing;

internal interface IDodoLicenseClient
{
    Task<LicenseActivationResponse> ActivateAsync(
        string licenseKey,
        string deviceName,
        CancellationToken cancellationToken);

    Task<bool> ValidateAsync(
        string licenseKey,
        string instanceId,
        CancellationToken cancellationToken);

    Task DeactivateAsync(
        string licenseKey,
        string instanceId,
        CancellationToken cancellationToken);
}
