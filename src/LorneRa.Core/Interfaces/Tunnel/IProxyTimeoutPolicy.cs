namespace LorneRa.Core.Interfaces.Tunnel;

/// <summary>
/// Time limits for proxied requests. Long-running and streaming traffic gets the longer limits.
/// </summary>
public interface IProxyTimeoutPolicy
{
    TimeSpan HttpRequestTimeout { get; }
    TimeSpan HttpLongRunningRequestTimeout { get; }
    /// <summary>
    /// The longest wait for the next chunk of a response body.
    /// </summary>
    TimeSpan HttpBodyIdleTimeout { get; }
    TimeSpan HttpStreamingBodyIdleTimeout { get; }
}
