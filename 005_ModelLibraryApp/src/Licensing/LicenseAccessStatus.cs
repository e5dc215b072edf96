/*
 * Lists license check outcomes: allowed, allowed offline, activation required, configuration
 * required.
 */
namespace ModelLibrary.App.Licensing;

internal enum LicenseAccessStatus
{
    Allowed,
    AllowedOffline,
    ActivationRequired,
    ConfigurationRequired
}
