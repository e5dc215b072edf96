/*
 * Decides whether the app may run and drives activation and deactivation, combining the licence
 * client with the locally stored activation record. CheckAccessAsync trusts a stored validation up
 * to seven days old, then revalidates online, and while the service cannot be reached allows use
 * until fourteen days after the last successful validation. Activation saves state only after the
 * service confirms the right product; deactivation clears it only after the service agrees.
 * Expected network and service failures come back as result records with a user-facing message;
 * cancellation through the caller's token is not caught.
 */
namespace ModelLibrary.App.Licensing;

internal sealed record LicenseAccessResult(LicenseAccessStatus Status, string Message)
{
    internal bool IsAllowed => Status is LicenseAccessStatus.Allowed or LicenseAccessStatus.AllowedOffline;
}

internal sealed record LicenseOperationResult(bool Succeeded, string Message);

internal sealed class LicenseManager
{
    private readonly IDodoLicenseClient _client;
    private readonly ILicenseStateStore _store;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly string _expectedProductId;
    private readonly bool _isEnforced;

    /// <summary>
    /// When left null, the clock, product ID and enforcement switch come from the system UTC clock
    /// and DodoLicenseConfiguration.
    /// </summary>
    internal LicenseManager(IDodoLicenseClient client, ILicenseStateStore store, Func<DateTimeOffset>? utcNow = null, string? expectedProductId = null, bool? isEnforced = null)
    {
        _client = client;
        _store = store;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _expectedProductId = expectedProductId ?? DodoLicenseConfiguration.ExpectedProductId;
        _isEnforced = isEnforced ?? DodoLicenseConfiguration.IsEnforced;
    }

    internal static LicenseManager CreateDefault()
    {
        // The 15-second timeout surfaces as TaskCanceledException with the caller's token not
        // cancelled, which the methods below report as a timeout or treat as transient.
        var httpClient = new HttpClient
        {
            BaseAddress = DodoLicenseConfiguration.ApiBaseAddress,
            Timeout = TimeSpan.FromSeconds(15)
        };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("garsario/1.0");

        return new LicenseManager(
            new DodoLicenseClient(httpClient),
            new LicenseStateStore());
    }

    internal bool IsEnforced => _isEnforced;
    /// <summary>
    /// Load returns null for a missing or unreadable file, so a damaged record also counts as no
    /// activation.
    /// </summary>
    internal bool HasLocalActivation => _store.Load() is not null;
    internal static readonly TimeSpan ValidationInterval = TimeSpan.FromDays(7);
    internal static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(14);

    internal async Task<LicenseAccessResult> CheckAccessAsync(CancellationToken cancellationToken = default)
    {
        if (!_isEnforced)
            return new LicenseAccessResult(LicenseAccessStatus.Allowed, "Licensing is not enabled in this build.");

        if (string.IsNullOrWhiteSpace(_expectedProductId))
            return new LicenseAccessResult(LicenseAccessStatus.ConfigurationRequired, "The garsario Dodo product ID has not been configured.");

        var state = _store.Load();
        // A record saved for a different product ID is treated as no activation, so changing the
        // expected product forces reactivation.
        if (state is null || !string.Equals(state.ProductId, _expectedProductId, StringComparison.Ordinal))
            return new LicenseAccessResult(LicenseAccessStatus.ActivationRequired, "Enter the license key from your purchase email.");

        // Measured from the last successful validation, so the seven-day and fourteen-day limits
        // count from the same point; a clock set back gives a negative span and passes the first
        // check.
        var elapsed = _utcNow() - state.LastValidatedAtUtc;
        if (elapsed <= ValidationInterval)
            return new LicenseAccessResult(LicenseAccessStatus.Allowed, "License is active.");

        try
        {
            var isValid = await _client.ValidateAsync(state.LicenseKey, state.InstanceId, cancellationToken);
            // A refusal leaves the stored record in place, so the next check calls the service
            // again.
            if (!isValid)
                return new LicenseAccessResult(LicenseAccessStatus.ActivationRequired, "This license is no longer active.");

            _store.Save(state with { LastValidatedAtUtc = _utcNow() });
            return new LicenseAccessResult(LicenseAccessStatus.Allowed, "License is active.");
        }
        catch (Exception ex) when (IsTransient(ex, cancellationToken))
        {
            // Example: last validated 10 days ago with the service unreachable gives
            // AllowedOffline; at 15 days access is refused until a validation succeeds.
            if (elapsed <= OfflineGracePeriod)
                return new LicenseAccessResult(LicenseAccessStatus.AllowedOffline, "Dodo Payments could not be reached. garsario is continuing within the offline grace period.");

            return new LicenseAccessResult(LicenseAccessStatus.ActivationRequired, "garsario has been offline for more than 14 days. Connect to the internet to validate the license.");
        }
    }

    internal async Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        // licenseKey must not be null; trimming first keeps pasted whitespace from passing the
        // length check or being sent and stored.
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length < 8)
            return new LicenseOperationResult(false, "Enter the complete license key from your purchase email.");

        if (licenseKey.StartsWith("lic_", StringComparison.OrdinalIgnoreCase))
            return new LicenseOperationResult(false, "That is a Dodo license record ID, not the customer-facing license key. In the Dodo dashboard, open the license grant and copy its Key value, or use the key from the purchase email.");

        if (!_isEnforced || string.IsNullOrWhiteSpace(_expectedProductId))
            return new LicenseOperationResult(false, "The Dodo product ID must be configured before licenses can be activated.");

        try
        {
            var activation = await _client.ActivateAsync(licenseKey, GetDeviceName(), cancellationToken);
            // A key that activates for another product, or whose answer names none, has its new
            // instance released again; any failure of that release is ignored so the wrong-product
            // message is still returned.
            if (activation.Product is null || !string.Equals(activation.Product.ProductId, _expectedProductId, StringComparison.Ordinal))
            {
                try { await _client.DeactivateAsync(licenseKey, activation.InstanceId, cancellationToken); }
                catch (Exception) { }
                return new LicenseOperationResult(false, "This license key is not for garsario.");
            }

            var now = _utcNow();
            // Activation and last-validation times both start at now, so a check within the next
            // seven days needs no network call.
            _store.Save(new LicenseState(licenseKey, activation.InstanceId, activation.Product.ProductId, now, now));
            return new LicenseOperationResult(true, "garsario is activated on this computer.");
        }
        catch (LicenseServiceException ex)
        {
            // Any non-success status from the service, including a server fault, arrives here with
            // the service's explanation when it sent one.
            return new LicenseOperationResult(false, ex.Message);
        }
        catch (HttpRequestException)
        {
            // Also reached for an answer that could not be read, since the client rewraps that as
            // HttpRequestException.
            return new LicenseOperationResult(false, "Dodo Payments could not be reached. Check the internet connection and try again.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a timeout is caught here; a cancellation from the caller's token propagates to
            // the caller.
            return new LicenseOperationResult(false, "The activation request timed out. Try again.");
        }
    }

    internal async Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var state = _store.Load();
        if (state is null)
            return new LicenseOperationResult(true, "This computer is not activated.");

        try
        {
            await _client.DeactivateAsync(state.LicenseKey, state.InstanceId, cancellationToken);
            // The record is removed only after the service confirms, so a failed request leaves
            // this computer activated and the call can be retried.
            _store.Clear();
            return new LicenseOperationResult(true, "This computer was deactivated. The activation is available for another computer.");
        }
        catch (LicenseServiceException ex)
        {
            return new LicenseOperationResult(false, ex.Message);
        }
        catch (HttpRequestException)
        {
            return new LicenseOperationResult(false, "Dodo Payments could not be reached. Deactivation requires an internet connection.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseOperationResult(false, "The deactivation request timed out. Try again.");
        }
    }

    private static string GetDeviceName()
    {
        var machineName = Environment.MachineName.Trim();
        return string.IsNullOrWhiteSpace(machineName) ? "Windows computer" : $"garsario on {machineName}";
    }

    /// <summary>
    /// HttpRequestException covers connection errors, server faults from ValidateAsync and
    /// unreadable answers; a cancellation counts only when it came from the HttpClient timeout
    /// rather than the caller's token.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
        => ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);
}
