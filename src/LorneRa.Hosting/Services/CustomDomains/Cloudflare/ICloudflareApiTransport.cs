using System.Net.Http;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

internal interface ICloudflareApiTransport
{
    /// <summary>
    /// The token is passed on every call and the JSON body only when there is one; the response
    /// wraps the result typed as T.
    /// </summary>
    Task<CloudflareApiResponse<T>> SendAsync<T>(
        HttpMethod method,
        string relativeUrl,
        string token,
        string? body = null,
        CancellationToken cancellationToken = default);
}
