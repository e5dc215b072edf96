namespace ModelLibrary.App.Licensing;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

/// <summary>
/// JSON property names are fixed by the licence API's snake_case fields; renaming them breaks
/// deserialization.
/// </summary>
internal sealed record LicenseProduct([property: JsonPropertyName("product_id")] string ProductId, [property: JsonPropertyName("name")] string Name);
internal sealed record LicenseValidationResponse([property: JsonPropertyName("valid")] bool Valid);

/// <summary>
/// StatusCode is null when the failure did not come from an HTTP response.
/// </summary>
internal sealed class LicenseServiceException(string message, HttpStatusCode? statusCode = null) : Exception(message)
{
    internal HttpStatusCode? StatusCode { get; } = statusCode;
}

internal static class DodoLicenseConfiguration
{
    /// <summary>
    /// Activation and access checks compare the returned product ID to this value with ordinal,
    /// case-sensitive equality.
    /// </summary>
    internal const string ProductId = "pdt_YOUR_PRODUCT_ID";
    internal const string CheckoutUrl = $"https://checkout.dodopayments.com/buy/{ProductId}?quantity=1";
    internal static Uri CheckoutUri => new(CheckoutUrl);
    internal static string ExpectedProductId => ProductId;
    internal static bool IsEnforced => true;
    internal static Uri ApiBaseAddress => new("https://live.dodopayments.com/");
}
