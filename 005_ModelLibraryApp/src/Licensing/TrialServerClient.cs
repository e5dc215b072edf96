/*
 * Talks to the licensing server by POSTing JSON to relative paths, which resolve against the
 * injected HttpClient's base address. CheckAsync sends the stored token and installation id, and
 * throws on a non-success status or an empty body. Enrollment has two steps. RequestCodeAsync asks
 * the server to send a code. ActivateAsync then exchanges the email, code and installation id for
 * a TrialActivationResponse. That response carries the token and the server's trial clocks.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ModelLibrary.App.Licensing;

/// <summary>
/// Trial status of the installation as reported by the licensing server, with the server's clock.
/// </summary>
internal sealed record TrialServerStatus(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc);

internal sealed record TrialOperationResult(bool Succeeded, string Message);

/// <summary>
/// The lower-case JSON names must match the server's keys. This same shape is read both for
/// activation replies and for request-code error bodies.
/// </summary>
internal sealed record TrialActivationResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc,
    [property: JsonPropertyName("error")] string? Error);

internal sealed class TrialEnrollmentClient(HttpClient httpClient) : ITrialClient
{
    public async Task<TrialServerStatus> CheckAsync(
        string? token,
        string installationId,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/trial/status",
            new { token, installationId },
            cancellationToken);
        // The status is checked before reading, so an HTTP error surfaces as HttpRequestException
        // rather than as a deserialization attempt.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TrialServerStatus>(cancellationToken)
            ?? throw new HttpRequestException("The trial server returned an empty response.");
    }

    /// <summary>
    /// Asks for the code that proves control of the address. Returns null when the code
    /// has been sent, or the reason for failure.
    /// </summary>
    internal async Task<string?> RequestCodeAsync(
        string email,
        string installationId,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/trial/request-code",
            new { email, installationId },
            cancellationToken);
        // Only the status decides success here. A successful reply's body is never read.
        if (response.IsSuccessStatusCode)
            return null;
        var activation = await response.Content.ReadFromJsonAsync<TrialActivationResponse>(
            cancellationToken);
        // Falls back to "unavailable" when the error body is empty or has no error field, so a
        // failure never returns null.
        return activation?.Error ?? "unavailable";
    }

    internal async Task<TrialActivationResponse> ActivateAsync(
        string email,
        string code,
        string installationId,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/trial/activate",
            new { email, code, installationId },
            cancellationToken);
        // The status code is not checked, so a refusal from the server is reported through Ok and
        // Error in the parsed body.
        return await response.Content.ReadFromJsonAsync<TrialActivationResponse>(cancellationToken)
            ?? throw new HttpRequestException("The trial server returned an empty response.");
    }
}
