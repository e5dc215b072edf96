/*
 * Talks to a Snapmaker printer's LAN HTTP service at a host normalized to port 8080 when no port
 * is given. ConnectAndGetTokenAsync posts to the connect endpoint about once a second within the
 * pairing window until it gets a token, and TestConnectionAsync is just that pairing run. Uploads
 * need that token: the core checks host, token and file, posts the file with the token to an
 * upload or prepare-print endpoint, and when printing was asked for, posts a separate start
 * command once the upload succeeds. Failures become InvalidOperationException carrying any "msg"
 * or "message" field from the reply body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ModelLibrary.Printing.Connections;

/// <summary>
/// Snapmaker direct LAN control. The printer's HTTP service accepts an upload and an
/// optional start_print command. Pairing is approved on the printer's touchscreen and
/// the returned token is required for uploads.
/// </summary>
public sealed class SnapmakerLubanConnector : PrinterConnectorBase
{
    /// <summary>
    /// The loop below stops retrying once this span has passed; the timeout message states 60
    /// seconds as fixed text, so it does not follow this value.
    /// </summary>
    private static readonly TimeSpan PairingWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The token the pairing returns is discarded here, so a test only proves that pairing or the
    /// saved token is accepted.
    /// </summary>
    public override async Task TestConnectionAsync(string hostAddress, string apiKey, CancellationToken cancellationToken = default)
        => await ConnectAndGetTokenAsync(hostAddress, apiKey, cancellationToken);

    /// <summary>
    /// Returns the token from the reply, or the trimmed token that was passed in when the reply
    /// names none; it throws on rejection, on unexpected statuses, or when the window runs out.
    /// </summary>
    public async Task<string> ConnectAndGetTokenAsync(string hostAddress, string token, CancellationToken cancellationToken = default)
    {
        var host = NormalizeHost(hostAddress);
        var deadline = DateTimeOffset.UtcNow + PairingWindow;
        var lastMessage = string.Empty;

        // do-while makes at least one attempt even if the deadline were already past.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A new client with an empty key is built on every attempt, since the token travels in
            // the form body instead.
            using var client = CreateClient(string.Empty);
            // A blank token posts an empty form, which asks the printer for a new pairing; a saved
            // token is sent trimmed to be reused.
            using var form = new FormUrlEncodedContent(string.IsNullOrWhiteSpace(token)
                ? Array.Empty<KeyValuePair<string, string>>()
                : new[] { KeyValuePair.Create("token", token.Trim()) });
            using var response = await client.PostAsync(BuildUri(host, "/api/v1/connect"), form, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // 204 is left out here so an empty success reply counts as still waiting, not as a
            // pairing result.
            if (response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                var returnedToken = ReadToken(body);
                if (!string.IsNullOrWhiteSpace(returnedToken))
                {
                    return returnedToken;
                }

                // A success reply naming no token while a token was sent is taken as acceptance of
                // the saved one.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    return token.Trim();
                }

                lastMessage = "The machine responded but has not approved pairing yet.";
            }
            else if (response.StatusCode is System.Net.HttpStatusCode.Accepted or System.Net.HttpStatusCode.NoContent
                     || response.StatusCode == System.Net.HttpStatusCode.NonAuthoritativeInformation)
            {
                // These replies mean the request is waiting for approval on the touchscreen, so
                // the loop records why and polls again.
                lastMessage = "Approve the connection request on the Snapmaker touchscreen.";
            }
            else if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // A rejected token is not retried, because polling with the same token would keep
                // failing until the window ends.
                throw new InvalidOperationException("Snapmaker rejected the saved pairing token. Clear it, press Test Connection, and approve the new request on the touchscreen.");
            }
            else
            {
                throw new InvalidOperationException($"Snapmaker connection failed ({(int)response.StatusCode} {response.ReasonPhrase}). {ReadMessage(body)}".Trim());
            }

            // The one-second pause between attempts gives about sixty polls per window;
            // cancellation also interrupts the wait.
            await Task.Delay(1000, cancellationToken);
        }
        while (DateTimeOffset.UtcNow < deadline);

        // The last recorded reason leads the timeout message so the user sees whether approval or
        // the network was the problem.
        throw new TimeoutException(string.IsNullOrWhiteSpace(lastMessage) ? "Snapmaker pairing timed out. Confirm that the computer and printer are on the same network." : lastMessage + " Pairing timed out after 60 seconds.");
    }

    public override Task UploadGCodeAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress: null, cancellationToken);

    public override Task UploadGCodeWithProgressAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint,
                                                      IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadCoreAsync(hostAddress, apiKey, gcodePath, startPrint, progress, cancellationToken);

    private static async Task UploadCoreAsync(string hostAddress, string apiKey, string gcodePath, bool startPrint,
                                               IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var host = NormalizeHost(hostAddress);
        // Host, token and file are all checked before any request, so a missing pairing fails
        // without network traffic.
        var token = RequireToken(apiKey);
        ValidateGCode(gcodePath);
        using var client = CreateClient(string.Empty);
        using var content = CreateUpload(gcodePath, progress);
        // The token goes inside the upload body as a "token" field, not in a header.
        content.Add(new StringContent(token), "token");
        if (startPrint)
        {
            // The "type" field is added only for the prepare-print path, which uses the "3DP"
            // value.
            content.Add(new StringContent("3DP"), "type");
        }

        // startPrint picks the endpoint: prepare_print stages the file for printing, while upload
        // only stores it.
        var endpoint = startPrint ? "/api/v1/prepare_print" : "/api/v1/upload";
        using var uploadResponse = await client.PostAsync(BuildUri(host, endpoint), content, cancellationToken);
        await EnsureSuccessAsync(uploadResponse, "Snapmaker G-code upload", cancellationToken);
        // Without startPrint the job ends after the upload; otherwise a second POST follows, sent
        // only after the upload has succeeded.
        if (!startPrint)
        {
            return;
        }

        using var startForm = new FormUrlEncodedContent(new[] { KeyValuePair.Create("token", token) });
        using var startResponse = await client.PostAsync(BuildUri(host, "/api/v1/start_print"), startForm, cancellationToken);
        await EnsureSuccessAsync(startResponse, "Snapmaker print start", cancellationToken);
    }

    private static string NormalizeHost(string hostAddress)
    {
        if (string.IsNullOrWhiteSpace(hostAddress))
        {
            throw new InvalidOperationException("Enter the Snapmaker printer's local IP address.");
        }

        var value = hostAddress.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Enter a valid Snapmaker IP address or URL.");
        }

        var builder = new UriBuilder(uri);
        if (uri.IsDefaultPort)
        {
            builder.Port = 8080;
        }

        builder.Path = string.Empty;
        builder.Query = string.Empty;
        builder.Fragment = string.Empty;
        // GetLeftPart(Authority) keeps only scheme, host and port, so the result never ends in a
        // slash or path.
        return builder.Uri.GetLeftPart(UriPartial.Authority);
    }

    private static string RequireToken(string token)
    {
        // Blank or whitespace tokens count as missing and send the user to pair first.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Pair with the Snapmaker first: press Test Connection and approve the request on its touchscreen.");
        }

        return token.Trim();
    }

    private static void ValidateGCode(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The G-code file was not found.", path);
        }

        var extension = Path.GetExtension(path);
        // Only ".gcode" and ".gco" are accepted, case-insensitively; binary G-code is refused
        // here.
        if (!extension.Equals(".gcode", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".gco", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Snapmaker Luban connections accept sliced G-code files.");
        }
    }

    private static string ReadToken(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // A top-level "token" is checked first, then one nested in a "data" object.
            if (document.RootElement.TryGetProperty("token", out var token))
            {
                return token.GetString() ?? string.Empty;
            }

            if (document.RootElement.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("token", out token))
            {
                return token.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }

        // Blank bodies, invalid JSON and replies without a token all yield an empty string, which
        // the caller treats as no token returned.
        return string.Empty;
    }

    private static string ReadMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // "msg" is preferred over "message"; a null value in either falls back to the raw
            // body.
            if (document.RootElement.TryGetProperty("msg", out var message))
            {
                return message.GetString() ?? body;
            }

            if (document.RootElement.TryGetProperty("message", out message))
            {
                return message.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
        }

        // When no message field is found, the whole body is returned so nothing the printer said
        // is lost.
        return body;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Both 401 and 403 mean the token is no longer valid and tell the user to pair again.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Snapmaker rejected the pairing token. Pair the printer again from Test Connection.");
        }

        // The printer's own message is extracted with ReadMessage, and Trim removes the trailing
        // space when it is empty.
        throw new InvalidOperationException($"{operation} failed ({(int)response.StatusCode} {response.ReasonPhrase}). {ReadMessage(body)}".Trim());
    }
}
