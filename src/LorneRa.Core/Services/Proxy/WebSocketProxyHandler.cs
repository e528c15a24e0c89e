/*
 * Hands requests that are not WebSocket upgrades back as NotHandled, so the caller can try the
 * HTTP handler next. For an upgrade, HandleAsync builds a ws or wss target from the origin URL and
 * copies the visitor's headers and offered subprotocols onto a ClientWebSocket. It maps a connect
 * failure to a result rather than answering the visitor itself. Once connected, RelayAsync runs
 * two PumpAsync loops, one in each direction, sharing one linked token. ProxyAsync wraps
 * HandleAsync without traffic stats and turns a failure result into a bare status code.
 */
using System.Net;
using System.Net.WebSockets;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Proxies a WebSocket: connects to the origin first, accepts the visitor's upgrade only once the
/// origin has accepted, then relays messages both ways until either side closes. A WebSocket
/// counts as one open connection of its visitor for as long as it lasts.
/// </summary>
public sealed class WebSocketProxyHandler : IWebSocketProxyHandler
{
    /// <summary>
    /// Each pump allocates its own buffer of this size. A larger message is forwarded in several
    /// frames, and its EndOfMessage flag is copied.
    /// </summary>
    private const int BufferSize = 16 * 1024;

    /// <summary>
    /// After one side closes, the other gets this long to answer the close before both are cut.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Headers that belong to the upgrade handshake itself; the client socket makes its own.
    /// </summary>
    private static readonly HashSet<string> HandshakeHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host",
        "Sec-WebSocket-Key",
        "Sec-WebSocket-Version",
        "Sec-WebSocket-Extensions",
        "Sec-WebSocket-Protocol",
        "Sec-WebSocket-Accept"
    };

    private readonly IProxyTimeoutPolicy _timeoutPolicy;
    private readonly IProxyLogger _logger;
    private readonly IProxyWebSocketRequestEnricher _requestEnricher;

    public WebSocketProxyHandler()
        : this(ProxyTimeoutPolicy.Default, NullProxyLogger.Instance, new ForwardedHeadersWebSocketEnricher())
    {
    }

    public WebSocketProxyHandler(
        IProxyTimeoutPolicy timeoutPolicy,
        IProxyLogger logger,
        IProxyWebSocketRequestEnricher requestEnricher)
    {
        _timeoutPolicy = timeoutPolicy;
        _logger = logger;
        _requestEnricher = requestEnricher;
    }

    public async Task ProxyAsync(
        HttpListenerContext context,
        TunnelProxyRoute route,
        CancellationToken cancellationToken)
    {
        // The null activity means nothing reaches the traffic stats on this path.
        var result = await HandleAsync(context, route, NullProxyTrafficActivity.Instance, cancellationToken)
            .ConfigureAwait(false);
        if (result != ProxyHandleResult.Success)
        {
            // NotHandled, meaning a plain non-upgrade request, falls to the default arm and gets
            // 400.
            context.Response.StatusCode = result switch
            {
                ProxyHandleResult.GatewayTimeout => (int)HttpStatusCode.GatewayTimeout,
                ProxyHandleResult.BadGateway => (int)HttpStatusCode.BadGateway,
                _ => (int)HttpStatusCode.BadRequest
            };
            context.Response.Close();
        }
    }

    public async Task<ProxyHandleResult> HandleAsync(
        HttpListenerContext context,
        TunnelProxyRoute route,
        IProxyTrafficActivity trafficActivity,
        CancellationToken cancellationToken)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            return ProxyHandleResult.NotHandled;
        }

        // This is recorded before the origin is contacted, so a failed connect still counts as a
        // request.
        trafficActivity.RecordRequest(PublicLinkTrafficRequestActivity.ConnectionOnly);
        // This is disposed on every exit, including the early failure returns, so the open
        // connection ends with the method.
        using var openConnection = trafficActivity.TrackOpenConnection();
        // The scheme becomes wss only for an https target and ws for anything else.
        var target = CreateWebSocketUri(ProxyRequestUtilities.CreateTargetUri(context.Request, route.OriginUrl));
        _logger.LogTarget(target);

        using var upstream = new ClientWebSocket();
        ConfigureUpstream(upstream.Options, context.Request, route, target);
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The timeout is HttpRequestTimeout, 100 seconds under the default policy, and it runs
            // on top of the caller's token.
            connectTimeout.CancelAfter(_timeoutPolicy.HttpRequestTimeout);
            try
            {
                await upstream.ConnectAsync(target, connectTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // When the caller's token is not cancelled, the cancel can only come from the
                // timeout, hence 504. A cancel from the caller propagates instead.
                _logger.LogError("WebSocket origin connect timed out.", exception);
                return ProxyHandleResult.GatewayTimeout;
            }
            catch (Exception exception) when (exception is WebSocketException or HttpRequestException)
            {
                // Neither failure result has written to the visitor's response yet, so the caller
                // can still answer it.
                _logger.LogError("WebSocket origin connect failed.", exception);
                return ProxyHandleResult.BadGateway;
            }
        }

        // The visitor is given whichever subprotocol the origin chose from the offered list.
        var accepted = await context.AcceptWebSocketAsync(upstream.SubProtocol).ConfigureAwait(false);
        using var visitor = accepted.WebSocket;
        await RelayAsync(visitor, upstream, cancellationToken).ConfigureAwait(false);
        return ProxyHandleResult.Success;
    }

    private void ConfigureUpstream(
        ClientWebSocketOptions options,
        HttpListenerRequest request,
        TunnelProxyRoute route,
        Uri target)
    {
        // Names listed in the visitor's Connection header are skipped along with the fixed
        // hop-by-hop set.
        var connectionHeaders = ProxyRequestUtilities.GetConnectionHeaderNames(request.Headers);
        foreach (var name in request.Headers.AllKeys)
        {
            if (name is null
                || HandshakeHeaders.Contains(name)
                || ProxyRequestUtilities.IsHopByHopHeader(name, connectionHeaders))
            {
                continue;
            }

            try
            {
                // The indexer joins repeated values into one comma-separated string. A header the
                // client socket refuses is logged and skipped, and the rest still go.
                options.SetRequestHeader(name, request.Headers[name]);
            }
            catch (ArgumentException exception)
            {
                _logger.LogError($"WebSocket request header {name} was not forwarded.", exception);
            }
        }

        // An offer such as "chat, json" becomes two subprotocols. A missing header yields null,
        // which is replaced by an empty list.
        foreach (var protocols in request.Headers.GetValues("Sec-WebSocket-Protocol") ?? [])
        {
            foreach (var protocol in protocols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                options.AddSubProtocol(protocol);
            }
        }

        if (route.AllowInvalidOriginCertificate)
        {
            options.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        }

        // The enricher runs after the copied headers and sees the final ws or wss target.
        _requestEnricher.Enrich(options, request, route, target);
    }

    /// <summary>
    /// Relays both ways. A close from one side is passed on and the other side gets CloseTimeout to
    /// answer it; a failure on either side cuts both.
    /// </summary>
    private async Task RelayAsync(WebSocket visitor, WebSocket upstream, CancellationToken cancellationToken)
    {
        // Cancelling this source stops both pumps without cancelling the caller's token.
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var toUpstream = PumpAsync(visitor, upstream, relay.Token);
        var toVisitor = PumpAsync(upstream, visitor, relay.Token);
        var first = await Task.WhenAny(toUpstream, toVisitor).ConfigureAwait(false);
        // A pump finishes successfully only after receiving a Close and passing it on. The other
        // pump then has CloseTimeout, 5 s, to see the answering close. A faulted or cancelled pump
        // cancels the relay at once.
        if (first.IsCompletedSuccessfully)
        {
            relay.CancelAfter(CloseTimeout);
        }
        else
        {
            relay.Cancel();
        }

        try
        {
            // If the close timeout fires, the waiting pump throws OperationCanceledException here,
            // and both sockets are aborted.
            await Task.WhenAll(toUpstream, toVisitor).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException or HttpListenerException)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError("WebSocket relay ended with an error.", exception);
            }

            visitor.Abort();
            upstream.Abort();
        }
    }

    private static async Task PumpAsync(WebSocket source, WebSocket destination, CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        while (true)
        {
            var received = await source.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                // Suppose the origin closes first: upstream is then CloseReceived, and the visitor
                // gets the close. When the visitor's reply arrives, this check still passes for
                // upstream, and CloseOutputAsync completes its handshake.
                if (destination.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    // With no status from the source, NormalClosure is sent.
                    await destination.CloseOutputAsync(
                            source.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                            source.CloseStatusDescription,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                return;
            }

            // Only the received bytes are sent, with the source's message type and end flag, so
            // fragment boundaries match.
            await destination.SendAsync(
                    buffer.AsMemory(0, received.Count),
                    received.MessageType,
                    received.EndOfMessage,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private static Uri CreateWebSocketUri(Uri httpTarget) =>
        new UriBuilder(httpTarget)
        {
            Scheme = httpTarget.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        }.Uri;
}
