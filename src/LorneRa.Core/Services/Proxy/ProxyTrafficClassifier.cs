using System.Net;
using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Tells page requests apart from requests that hold a connection open (server-sent events,
/// upgrades) and from responses that stream.
/// </summary>
public sealed class ProxyTrafficClassifier : IProxyTrafficClassifier
{
    private static readonly string[] StreamingContentTypes =
    [
        "text/event-stream",
        "application/x-ndjson",
        "multipart/x-mixed-replace"
    ];

    /// <summary>
    /// A request asking for an event stream waits for events rather than for one answer.
    /// </summary>
    public bool IsLongRunningHttpRequest(HttpListenerRequest request) =>
        request.AcceptTypes?.Any(type => type.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Long-running requests and requests asking for a protocol upgrade keep their connection, so
    /// they are counted as connections, not as recent page views.
    /// </summary>
    public bool IsPersistentHttpRequest(HttpListenerRequest request) =>
        IsLongRunningHttpRequest(request)
        || !string.IsNullOrEmpty(request.Headers["Upgrade"]);

    public bool IsStreamingHttpResponse(HttpResponseMessage response)
    {
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        return mediaType is not null
            && StreamingContentTypes.Any(type => type.Equals(mediaType, StringComparison.OrdinalIgnoreCase));
    }
}
