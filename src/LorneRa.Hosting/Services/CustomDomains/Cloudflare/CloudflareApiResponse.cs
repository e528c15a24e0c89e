using System.Net;
using System.Text.Json.Serialization;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

/// <summary>
/// Cloudflare's v4 envelope ({success, errors, result}) with the HTTP status of the response.
/// A response whose body is not an envelope has Success false and no errors.
/// </summary>
internal sealed class CloudflareApiResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("errors")]
    public List<CloudflareApiError>? Errors { get; set; }

    [JsonPropertyName("result")]
    public T? Result { get; set; }

    /// <summary>
    /// Set by the transport from the HTTP response, not read from the body.
    /// </summary>
    [JsonIgnore]
    public HttpStatusCode StatusCode { get; set; }

    /// <summary>
    /// Returns the first non-blank error message Cloudflare sent, or the fallback.
    /// </summary>
    public string GetFirstErrorMessage(string fallback) =>
        Errors?.FirstOrDefault(error => !string.IsNullOrWhiteSpace(error.Message))?.Message ?? fallback;
}

internal sealed class CloudflareApiError
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
