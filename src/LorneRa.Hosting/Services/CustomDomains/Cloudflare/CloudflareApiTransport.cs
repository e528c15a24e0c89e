using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

/// <summary>
/// Sends Cloudflare API v4 requests with a bearer token over the shared HttpClient and reads the
/// {success, errors, result} envelope. Error statuses are returned, not thrown, so the client can
/// check 401/403/404 itself; only a failed or timed-out exchange throws
/// CloudflareNetworkException.
/// </summary>
internal sealed class CloudflareApiTransport : ICloudflareApiTransport
{
    private const string BaseUrlEnvironmentVariable = "LORNERA_CLOUDFLARE_API_URL";
    private const string DefaultBaseUrl = "https://api.cloudflare.com/client/v4/";

    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    /// <summary>
    /// The base URL comes from LORNERA_CLOUDFLARE_API_URL when it is set, else Cloudflare's own.
    /// BaseAddress of the shared client is left alone, since other services use it too.
    /// </summary>
    public CloudflareApiTransport(HttpClient httpClient)
        : this(httpClient, ResolveBaseUri())
    {
    }

    internal CloudflareApiTransport(HttpClient httpClient, Uri baseUri)
    {
        _httpClient = httpClient;
        _baseUri = baseUri;
    }

    public async Task<CloudflareApiResponse<T>> SendAsync<T>(
        HttpMethod method,
        string relativeUrl,
        string token,
        string? body = null,
        CancellationToken cancellationToken = default)
    {
        // Paths carry no leading slash, so they resolve under the base path (".../client/v4/").
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, relativeUrl));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var envelope = ReadEnvelope<T>(content);
            envelope.StatusCode = response.StatusCode;
            return envelope;
        }
        catch (HttpRequestException ex)
        {
            throw new CloudflareNetworkException("Cloudflare could not be reached.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller did not cancel, so the shared client's timeout ended the request.
            throw new CloudflareNetworkException("Cloudflare did not respond in time.", ex);
        }
    }

    /// <summary>
    /// A body that is not a JSON envelope, or whose result does not fit T, reads as an
    /// unsuccessful response without errors, so callers fall back to their own message.
    /// </summary>
    private static CloudflareApiResponse<T> ReadEnvelope<T>(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new CloudflareApiResponse<T>();
        }

        try
        {
            return JsonSerializer.Deserialize<CloudflareApiResponse<T>>(content, CloudflareJson.SerializerOptions)
                   ?? new CloudflareApiResponse<T>();
        }
        catch (JsonException)
        {
            return new CloudflareApiResponse<T>();
        }
    }

    private static Uri ResolveBaseUri()
    {
        var configured = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
        var baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim();
        // Without a trailing slash the last path segment would be replaced by the relative path.
        return new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute);
    }
}
