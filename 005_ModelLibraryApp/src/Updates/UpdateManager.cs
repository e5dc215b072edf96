namespace ModelLibrary.App.Updates;

/// <summary>
/// LatestVersion is set whenever the manifest was read; Manifest only when an update is
/// available.
/// </summary>
internal sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    Version? LatestVersion,
    string Message,
    UpdateManifest? Manifest = null)
{
    internal bool IsUpdateAvailable => Status == UpdateCheckStatus.UpdateAvailable;
}

/// <summary>
/// Compares the release manifest with this build's version and remembers a skipped version.
/// </summary>
internal sealed class UpdateManager
{
    /// <summary>
    /// The environment variable holding the manifest's address; no update check when unset.
    /// </summary>
    internal const string ManifestAddressVariable = "MODELLIBRARY_UPDATE_MANIFEST";

    private readonly IUpdateCheckClient? _client;
    private readonly IUpdateStateStore _store;

    internal UpdateManager(IUpdateCheckClient? client, IUpdateStateStore store, Version currentVersion)
    {
        _client = client;
        _store = store;
        CurrentVersion = Normalize(currentVersion);
    }

    internal static UpdateManager CreateDefault()
    {
        var address = Environment.GetEnvironmentVariable(ManifestAddressVariable);
        IUpdateCheckClient? client = Uri.TryCreate(address, UriKind.Absolute, out var manifestAddress)
            ? new UpdateManifestClient(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, manifestAddress)
            : null;
        return new UpdateManager(
            client,
            new UpdateStateStore(),
            typeof(UpdateManager).Assembly.GetName().Version ?? new Version(1, 0));
    }

    internal Version CurrentVersion { get; }

    /// <summary>
    /// Never throws: every failure comes back as CheckFailed with a message.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (_client is null)
            return new UpdateCheckResult(UpdateCheckStatus.CheckFailed, null, "No update address is set for this installation.");

        try
        {
            var manifest = await _client.GetLatestAsync(cancellationToken);
            if (!Version.TryParse(manifest.Version, out var parsed))
                return new UpdateCheckResult(UpdateCheckStatus.CheckFailed, null, "The update information could not be read.");

            var latest = Normalize(parsed);
            return latest > CurrentVersion
                ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, latest, $"Version {manifest.Version} is available.", manifest)
                : new UpdateCheckResult(UpdateCheckStatus.UpToDate, latest, $"You have the latest version ({CurrentVersion.ToString(3)}).");
        }
        catch (Exception)
        {
            return new UpdateCheckResult(UpdateCheckStatus.CheckFailed, null, "Could not check for updates. Check the internet connection and try again.");
        }
    }

    internal bool IsSkipped(Version version)
        => Version.TryParse(_store.Load().SkippedVersion, out var skipped) && Normalize(skipped) == Normalize(version);

    internal void Skip(Version version) => _store.Save(_store.Load() with { SkippedVersion = Normalize(version).ToString() });

    /// <summary>
    /// Missing parts count as 0, so 1.2 and 1.2.0.0 are the same version.
    /// </summary>
    private static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
