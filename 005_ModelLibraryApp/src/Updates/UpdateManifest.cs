using System.Net.Http.Json;

namespace ModelLibrary.App.Updates;

/// <summary>
/// The newest release as the manifest describes it, e.g.
/// {"version": "1.2.0", "downloadUrl": "https://…/setup.exe", "notes": "…"}.
/// </summary>
internal sealed record UpdateManifest(string Version, string DownloadUrl, string? Notes = null);

/// <summary>
/// Reads the manifest with a GET from its address.
/// </summary>
internal sealed class UpdateManifestClient(HttpClient httpClient, Uri manifestAddress) : IUpdateCheckClient
{
    public async Task<UpdateManifest> GetLatestAsync(CancellationToken cancellationToken)
        => await httpClient.GetFromJsonAsync<UpdateManifest>(manifestAddress, cancellationToken)
            ?? throw new HttpRequestException("The update manifest is empty.");
}
