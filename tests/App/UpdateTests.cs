/*
 * Serves a manifest file from a temporary folder through the StandIn "update" script and runs
 * UpdateManager against it. The skip state is kept in a JSON file in the same folder. The Manager
 * helper builds a fresh manager for each use, so anything carried between calls passes through
 * that file.
 */
using ModelLibrary.App.Updates;

namespace ModelLibrary.App.Tests;

public class UpdateTests
{
    [Fact]
    public async Task A_newer_manifest_offers_the_update()
    {
        using var folder = new TempFolder();
        // The script is given the manifest path after --manifest.
        using var server = new StandIn("update", "--manifest", Manifest(folder, "2.1.0"));
        var manager = Manager(server, folder, "2.0");

        var result = await manager.CheckForUpdateAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(new Version(2, 1, 0, 0), result.LatestVersion);
        Assert.Equal("Fixes.", result.Manifest!.Notes);
    }

    [Fact]
    public async Task A_skipped_version_stays_skipped_and_the_same_version_is_up_to_date()
    {
        using var folder = new TempFolder();
        using var server = new StandIn("update", "--manifest", Manifest(folder, "2.1.0"));

        var result = await Manager(server, folder, "2.0").CheckForUpdateAsync();
        // Skip is called on one instance and IsSkipped on others, so the skip has to outlast the
        // instance by way of update-state.json.
        Manager(server, folder, "2.0").Skip(result.LatestVersion!);

        // The test expects 2.1 to match the skipped version, although that version was stored from
        // 2.1.0.0.
        Assert.True(Manager(server, folder, "2.0").IsSkipped(new Version(2, 1)));
        Assert.False(Manager(server, folder, "2.0").IsSkipped(new Version(2, 2)));
        // Current version 2.1 against manifest version 2.1.0 gives UpToDate.
        var same = await Manager(server, folder, "2.1").CheckForUpdateAsync();
        Assert.Equal(UpdateCheckStatus.UpToDate, same.Status);
        Assert.False(same.IsUpdateAvailable);
    }

    [Fact]
    public async Task A_server_that_is_down_gives_a_failed_check()
    {
        using var folder = new TempFolder();
        var server = new StandIn("update", "--manifest", Manifest(folder, "2.1.0"));
        // Disposing ends the script before the check, so nothing listens at the address any more.
        server.Dispose();

        var result = await Manager(server, folder, "2.0").CheckForUpdateAsync();

        Assert.Equal(UpdateCheckStatus.CheckFailed, result.Status);
        Assert.False(result.IsUpdateAvailable);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    private static string Manifest(TempFolder folder, string version)
    {
        var path = folder.Combine("manifest.json");
        // The $$ raw string keeps the JSON braces literal while {{version}} is filled in.
        File.WriteAllText(path, $$"""{"version":"{{version}}","downloadUrl":"https://example.com/setup.exe","notes":"Fixes."}""");
        return path;
    }

    private static UpdateManager Manager(StandIn server, TempFolder folder, string currentVersion)
        => new(
            new UpdateManifestClient(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, new Uri(server.Address, "manifest.json")),
            new UpdateStateStore(folder.Combine("update-state.json")),
            Version.Parse(currentVersion));
}
