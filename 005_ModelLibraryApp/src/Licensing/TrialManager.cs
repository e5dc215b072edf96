namespace ModelLibrary.App.Licensing;

/// <summary>
/// The seven-day trial. Without a trial server the trial runs from its stored state alone
/// (TrialState.IsLocal); with one, the server's answer updates that state. Either way the trial
/// ends at the latest seven days after it started on this computer, and a clock set back counts
/// from the latest time already seen.
/// </summary>
internal sealed class TrialManager
{
    /// <summary>
    /// The environment variable holding the trial server's base address; no server when unset.
    /// </summary>
    internal const string ServerAddressVariable = "MODELLIBRARY_TRIAL_SERVER";
    internal static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

    private readonly ITrialStateStore _store;
    private readonly ITrialClient? _client;
    private readonly Func<DateTimeOffset> _utcNow;

    internal TrialManager(ITrialStateStore store, ITrialClient? client, Func<DateTimeOffset>? utcNow = null)
    {
        _store = store;
        _client = client;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    internal static TrialManager CreateDefault()
    {
        var address = Environment.GetEnvironmentVariable(ServerAddressVariable);
        if (!Uri.TryCreate(address, UriKind.Absolute, out var baseAddress))
            return new TrialManager(new TrialStateStore(), null);

        var httpClient = new HttpClient
        {
            // Relative paths resolve below the address only when it ends in "/".
            BaseAddress = new Uri(baseAddress.AbsoluteUri.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        return new TrialManager(new TrialStateStore(), new TrialEnrollmentClient(httpClient));
    }

    internal bool HasStarted => _store.Load() is not null;

    /// <summary>
    /// The trial as stored, without a network call.
    /// </summary>
    internal TrialAccessResult CachedAccess()
    {
        var state = _store.Load();
        if (state is null)
            return new TrialAccessResult(false, "No free trial has been started.");

        var now = Latest(_utcNow(), state.LastCheckedAtUtc, state.LastServerTimeUtc);
        var remaining = state.ExpiresAtUtc - now;
        if (remaining <= TimeSpan.Zero)
            return new TrialAccessResult(false, "Your free trial has ended.", state.ExpiresAtUtc);

        var days = (int)Math.Ceiling(remaining.TotalDays);
        return new TrialAccessResult(true, $"Free trial: {days} day{(days == 1 ? "" : "s")} left", state.ExpiresAtUtc);
    }

    /// <summary>
    /// Asks the trial server when there is one and records its answer; when it cannot be reached,
    /// or anything else fails, the stored dates decide. Never throws.
    /// </summary>
    internal async Task<TrialAccessResult> CheckAccessAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var state = _store.Load();
            if (state is null)
                return CachedAccess();

            // The latest time seen is kept, so a clock set back does not give days back.
            var now = _utcNow();
            state = state with { LastCheckedAtUtc = Latest(now, state.LastCheckedAtUtc) };
            _store.Save(state);
            if (_client is not null)
            {
                var status = await _client.CheckAsync(
                    string.IsNullOrEmpty(state.Token) ? null : state.Token,
                    state.InstallationId,
                    cancellationToken);
                _store.Save(Apply(state, status, now));
            }
        }
        catch (Exception)
        {
            // MainWindow awaits this in a timer handler, where an exception would end the program.
        }
        return CachedAccess();
    }

    /// <summary>
    /// Starts the trial the user chose. Without a server it starts here; with one, the server
    /// must report an active trial for this installation. A trial that has already started is not
    /// started again.
    /// </summary>
    internal async Task<TrialOperationResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        if (HasStarted)
        {
            var access = CachedAccess();
            return new TrialOperationResult(access.IsAllowed, access.Message);
        }

        var installationId = _store.GetOrCreateInstallationId();
        var now = _utcNow();
        var started = new TrialState(installationId, string.Empty, now, now + TrialLength, now, now, IsLocal: _client is null);
        if (_client is not null)
        {
            TrialServerStatus status;
            try
            {
                status = await _client.CheckAsync(null, installationId, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return new TrialOperationResult(false, "The trial server could not be reached. Check the internet connection and try again.");
            }
            if (!status.Active)
                return new TrialOperationResult(false, "The trial server did not start a free trial for this computer.");
            started = Apply(started, status, now);
        }

        _store.Save(started);
        return new TrialOperationResult(true, "Your 7-day free trial has started.");
    }

    /// <summary>
    /// The server may end the trial early, but never move its start later or its end past seven
    /// days from the start. An inactive answer ends the trial now.
    /// </summary>
    private static TrialState Apply(TrialState state, TrialServerStatus status, DateTimeOffset now)
    {
        var started = status.StartedAtUtc == default ? state.StartedAtUtc : Earliest(state.StartedAtUtc, status.StartedAtUtc);
        var expires = Earliest(started + TrialLength, status.ExpiresAtUtc == default ? state.ExpiresAtUtc : status.ExpiresAtUtc);
        if (!status.Active)
            expires = Earliest(expires, now);
        return state with
        {
            StartedAtUtc = started,
            ExpiresAtUtc = expires,
            LastCheckedAtUtc = Latest(now, state.LastCheckedAtUtc),
            LastServerTimeUtc = status.ServerTimeUtc == default ? state.LastServerTimeUtc : status.ServerTimeUtc,
            IsLocal = false
        };
    }

    private static DateTimeOffset Earliest(DateTimeOffset first, DateTimeOffset second) => first < second ? first : second;

    private static DateTimeOffset Latest(params DateTimeOffset[] times) => times.Max();
}
