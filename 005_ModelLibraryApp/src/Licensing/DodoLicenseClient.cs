/*
 * Wraps the licence service's three HTTP calls (activate, validate, deactivate) and the JSON
 * shapes they exchange, and holds the fixed product and endpoint settings. Each call posts a small
 * snake_case JSON object through the shared HttpClient, then either turns a non-success status
 * into LicenseServiceException or reads the body. ValidateAsync differs: a 4xx becomes false, and
 * other failures surface as HttpRequestException, which the manager treats like a lost connection.
 */
namespace ModelLibrary.App.Licensing;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// JsonPropertyName maps the service's snake_case field names onto these records; fields in the
/// answer that are not named here are ignored when reading.
/// </summary>
internal sealed record LicenseProduct([property: JsonPropertyName("product_id")] string ProductId, [property: JsonPropertyName("name")] string Name);
internal sealed record LicenseValidationResponse([property: JsonPropertyName("valid")] bool Valid);
/// <summary>
/// Product may be absent from the answer; LicenseManager treats a null product as a key for another
/// product.
/// </summary>
internal sealed record LicenseActivationResponse([property: JsonPropertyName("id")] string InstanceId, [property: JsonPropertyName("product")] LicenseProduct? Product);

/// <summary>
/// StatusCode stays null when no status is given; ThrowIfRefusedAsync always passes the HTTP
/// status.
/// </summary>
internal sealed class LicenseServiceException(string message, HttpStatusCode? statusCode = null) : Exception(message)
{
    internal HttpStatusCode? StatusCode { get; } = statusCode;
}

internal static class DodoLicenseConfiguration
{
    internal const string ProductId = "pdt_YOUR_PRODUCT_ID";
    /// <summary>
    /// A constant interpolated string, so the product ID is built into the checkout address at
    /// compile time.
    /// </summary>
    internal const string CheckoutUrl = $"https://checkout.dodopayments.com/buy/{ProductId}?quantity=1";
    internal static Uri CheckoutUri => new(CheckoutUrl);
    /// <summary>
    /// LicenseManager falls back to this value and IsEnforced when its constructor is given none.
    /// </summary>
    internal static string ExpectedProductId => ProductId;
    internal static bool IsEnforced => true;
    internal static Uri ApiBaseAddress => new("https://live.dodopayments.com/");
}

/// <summary>
/// The licence service's public calls; the HttpClient carries the base address. A refusal of an
/// activation or deactivation throws LicenseServiceException with a message the user can read. An
/// answer that cannot be read counts as the service not being reached.
/// </summary>
internal sealed class DodoLicenseClient(HttpClient httpClient) : IDodoLicenseClient
{
    public async Task<LicenseActivationResponse> ActivateAsync(string licenseKey, string deviceName, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "licenses/activate",
            new { license_key = licenseKey, name = deviceName },
            cancellationToken);
        // Any non-success status, including a server fault, throws here, so an error body is never
        // read as an activation.
        await ThrowIfRefusedAsync(response, cancellationToken);
        return await ReadAsync<LicenseActivationResponse>(response, cancellationToken);
    }

    /// <summary>
    /// A refusal (4xx) means the key is not valid on this device; a server fault is treated like
    /// an unreachable service, so the offline grace applies.
    /// </summary>
    public async Task<bool> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "licenses/validate",
            new { license_key = licenseKey, license_key_instance_id = instanceId },
            cancellationToken);
        // Example: a 404 returns false without reading the body; a 503 passes this check and
        // throws HttpRequestException on the next line.
        if ((int)response.StatusCode is >= 400 and < 500)
            return false;
        response.EnsureSuccessStatusCode();
        return (await ReadAsync<LicenseValidationResponse>(response, cancellationToken)).Valid;
    }

    public async Task DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "licenses/deactivate",
            new { license_key = licenseKey, license_key_instance_id = instanceId },
            cancellationToken);
        await ThrowIfRefusedAsync(response, cancellationToken);
    }

    private static async Task ThrowIfRefusedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The service explains a refusal in the "message" field of its error body.
        string? message = null;
        // A body that is empty or not JSON makes Parse throw JsonException, which is swallowed so
        // the generic message is used, e.g. an empty 403 gives "(HTTP 403)".
        try
        {
            using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (error.RootElement.ValueKind == JsonValueKind.Object
                && error.RootElement.TryGetProperty("message", out var text)
                && text.ValueKind == JsonValueKind.String)
                message = text.GetString();
        }
        catch (JsonException) { }

        throw new LicenseServiceException(
            string.IsNullOrWhiteSpace(message)
                ? $"The license service refused the request (HTTP {(int)response.StatusCode})."
                : $"The license service refused the request: {message}",
            response.StatusCode);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A literal JSON null deserialises to null and is turned into the same JsonException
            // as malformed JSON.
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
                ?? throw new JsonException("The body is empty.");
        }
        catch (JsonException ex)
        {
            // Rewrapping as HttpRequestException lets LicenseManager's network-failure handling
            // cover unreadable answers too.
            throw new HttpRequestException("The license service sent an answer that could not be read.", ex);
        }
    }
}
