/*
 * Talks to Prusa Connect over HTTP, with a connection test that requests /api/version and a G-code
 * upload posted as a multipart form to /api/files/local. Both public upload methods funnel into
 * one private routine, and the only difference between them is whether a progress reporter is
 * passed along. Each call checks the API key first, builds a new client from it, and falls back to
 * the public cloud host when no host is given. Any non-success status is turned into an
 * InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ModelLibrary.Printing.Connections;

public sealed class PrusaConnectConnector : PrinterConnectorBase
{
    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
    {
        // The key is validated before a client is created, so a blank key fails without any
        // network call.
        RequireApiKey(apiKey);
        using var client = CreateClient(apiKey);
        using var response = await client.GetAsync(BuildUri(DefaultHost(hostAddress), "/api/version"), cancellationToken);
        await EnsureSuccessAsync(response, "Prusa Connect connection test", cancellationToken);
    }

    public override Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default) =>
        UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, null, cancellationToken);

    public override Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) =>
        UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress, cancellationToken);

    private static async Task UploadCoreAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        RequireApiKey(apiKey);
        // Checking here makes a missing file raise FileNotFoundException before any client or
        // upload body is built.
        if (!File.Exists(gcodePath)) throw new FileNotFoundException("The G-code file was not found.", gcodePath);
        using var client = CreateClient(apiKey);
        using var content = CreateUpload(gcodePath, progress);
        // The "path" field set to "/" targets the storage root. The "to_print" field is sent only
        // when printing should start, and its value is the string "True".
        content.Add(new StringContent("/"), "path");
        if (startPrint) content.Add(new StringContent("True"), "to_print");
        using var response = await client.PostAsync(BuildUri(DefaultHost(hostAddress), "/api/files/local"), content, cancellationToken);
        await EnsureSuccessAsync(response, "Prusa Connect upload", cancellationToken);
    }

    private static string DefaultHost(string hostAddress) =>
        string.IsNullOrWhiteSpace(hostAddress) ? "https://connect.prusa3d.com" : hostAddress;

    private static void RequireApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Enter the printer-specific API key from Prusa Connect settings.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read before the status check so that it can be appended to the generic
        // failure message. A 401 or 403 instead gets a fixed API-key hint, and the body is
        // dropped.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Prusa Connect rejected the API key. Use the key from this printer's Settings > API keys section.");
        // Trim removes the trailing space left when the body is empty, for example "Prusa Connect
        // upload failed (500 Internal Server Error).".
        throw new InvalidOperationException($"{operation} failed ({(int)response.StatusCode} {response.ReasonPhrase}). {body}".Trim());
    }
}
