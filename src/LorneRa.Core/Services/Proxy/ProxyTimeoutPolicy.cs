using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// The proxy's time limits. The request limits cover the wait for the origin's response headers;
/// the idle limits cover each wait for the next chunk of the response body.
/// </summary>
public sealed class ProxyTimeoutPolicy : IProxyTimeoutPolicy
{
    public static ProxyTimeoutPolicy Default { get; } = new();

    /// <summary>
    /// The same 100 seconds Cloudflare's edge waits for an origin to answer.
    /// </summary>
    public TimeSpan HttpRequestTimeout { get; init; } = TimeSpan.FromSeconds(100);

    public TimeSpan HttpLongRunningRequestTimeout { get; init; } = TimeSpan.FromMinutes(10);

    public TimeSpan HttpBodyIdleTimeout { get; init; } = TimeSpan.FromSeconds(100);

    /// <summary>
    /// Event streams may stay quiet for long between events, so they get a far longer limit.
    /// </summary>
    public TimeSpan HttpStreamingBodyIdleTimeout { get; init; } = TimeSpan.FromMinutes(30);
}
