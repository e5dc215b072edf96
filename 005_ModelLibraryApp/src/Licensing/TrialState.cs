namespace ModelLibrary.App.Licensing;

/// <summary>
/// The locally persisted trial clocks, together with the last check time and the last
/// time reported by the server.
/// </summary>
internal sealed record TrialState(
    string InstallationId,
    string Token,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset LastCheckedAtUtc,
    DateTimeOffset LastServerTimeUtc,
    bool IsLocal = false);
