using System.Net.Http;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

internal interface ICloudflareApiTransport
{
    /// <summary>
    /// Token and body are passed on every call; the response wraps the result typed as T.
    /// </summary>
    Task<CloudflareApiResponse<T>> SendAsync<T>(
        HttpMethod method,
        string relativeUrl,
        string token,
        string body,
        CancellationToken cancellationToken);
}
