using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// The local proxy every tunnel points at. It finds the route by the request's Host (the public
/// host name cloudflared passes on), answers readiness checks and unavailable links itself, asks
/// the access gate, and hands the request to the WebSocket or HTTP handler, counting it in the
/// link's traffic stats.
/// </summary>
/// <remarks>
/// HttpListener only serves a Host its prefix names, and public host names are not known in
/// advance, so the prefix is a wildcard; the managed listener then binds every interface. Only
/// loopback callers (cloudflared on this machine) are served; any other caller gets 403.
/// </remarks>
public sealed class TunnelProxyService : ITunnelProxyService, IDisposable
{
    /// <summary>
    /// The path on every public link that the proxy answers itself with ReadinessMarker, before
    /// the access gate, so a password-protected link can be checked too.
    /// </summary>
    public const string ReadinessPath = "/__lornera/ready";

    private const int MaxListenAttempts = 10;

    private readonly ITunnelProxyRouteStore _routeStore;
    private readonly IHttpProxyHandler _httpProxyHandler;
    private readonly IWebSocketProxyHandler _webSocketProxyHandler;
    private readonly IProxyLogger _proxyLogger;
    private readonly IProxyLocalResponseWriter _localResponseWriter;
    private readonly IProxyAccessGate _accessGate;
    private readonly ILogger<TunnelProxyService> _logger;
    private readonly IPublicLinkTrafficStatsService _trafficStatsService;
    private readonly IProxyClientIdentityProvider _clientIdentityProvider;
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Cancelled when a port's route is deactivated or removed, which ends its open requests and
    /// WebSockets; the next request for the port makes a new one.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _routeCancellations = new();

    private HttpListener? _listener;
    private string? _origin;

    public TunnelProxyService()
        : this(new ProxyLocalResponseWriter(), new ProxyClientIdentityProvider())
    {
    }

    /// <summary>
    /// The parts the parameterless constructor shares between the proxy and its password gate.
    /// </summary>
    private TunnelProxyService(
        ProxyLocalResponseWriter localResponseWriter,
        ProxyClientIdentityProvider clientIdentityProvider)
        : this(
            new TunnelProxyRouteStore(),
            new HttpProxyHandler(),
            new WebSocketProxyHandler(),
            NullProxyLogger.Instance,
            localResponseWriter,
            new ProxyPasswordAccessGate(
                localResponseWriter,
                new ProxyPasswordAttemptLimiter(TimeProvider.System, new TunnelPasswordAttemptPolicy()),
                new TunnelPasswordProtectionService(new TunnelPasswordAttemptPolicy(), new TunnelPasswordSessionPolicy()),
                clientIdentityProvider,
                TimeProvider.System),
            NullLogger<TunnelProxyService>.Instance,
            new PublicLinkTrafficStatsService(TimeProvider.System),
            clientIdentityProvider)
    {
    }

    public TunnelProxyService(
        ITunnelProxyRouteStore routeStore,
        IHttpProxyHandler httpProxyHandler,
        IWebSocketProxyHandler webSocketProxyHandler,
        IProxyLogger proxyLogger,
        IProxyLocalResponseWriter localResponseWriter,
        IProxyAccessGate accessGate,
        ILogger<TunnelProxyService> logger,
        IPublicLinkTrafficStatsService trafficStatsService,
        IProxyClientIdentityProvider clientIdentityProvider)
    {
        _routeStore = routeStore;
        _httpProxyHandler = httpProxyHandler;
        _webSocketProxyHandler = webSocketProxyHandler;
        _proxyLogger = proxyLogger;
        _localResponseWriter = localResponseWriter;
        _accessGate = accessGate;
        _logger = logger;
        _trafficStatsService = trafficStatsService;
        _clientIdentityProvider = clientIdentityProvider;
    }

    public async Task<string> EnsureStartedAsync()
    {
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_lifetime.IsCancellationRequested, this);
            if (_origin is not null)
            {
                return _origin;
            }

            // The free port is found on loopback and then handed to the listener; another program
            // may take it in between, so a few ports are tried.
            for (var attempt = 1; ; attempt++)
            {
                var port = GetFreeLoopbackPort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://*:{port}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException exception) when (attempt < MaxListenAttempts)
                {
                    _logger.LogDebug(exception, "Proxy listener could not use port={Port}", port);
                    listener.Close();
                    continue;
                }

                _listener = listener;
                _origin = $"http://127.0.0.1:{port}";
                _ = AcceptLoopAsync(listener, _lifetime.Token);
                _logger.LogInformation("Proxy listener started port={Port}", port);
                return _origin;
            }
        }
        finally
        {
            _startGate.Release();
        }
    }

    public void Activate(TunnelProxyRoute route)
    {
        _routeStore.Activate(route);
    }

    public void Deactivate(int port)
    {
        _routeStore.Deactivate(port);
        CancelRoute(port);
    }

    public bool UpdatePasswordProtection(
        int port,
        TunnelPasswordProtection passwordProtection)
    {
        return _routeStore.UpdatePasswordProtection(port, passwordProtection);
    }

    public void Remove(int port)
    {
        _routeStore.Remove(port);
        CancelRoute(port);
        _trafficStatsService.Reset(port);
    }

    public void RemoveAll()
    {
        _routeStore.RemoveAll();
        foreach (var port in _routeCancellations.Keys)
        {
            CancelRoute(port);
        }

        _trafficStatsService.ResetAll();
    }

    public void Dispose()
    {
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }

        _lifetime.Cancel();
        _listener?.Close();
        foreach (var port in _routeCancellations.Keys)
        {
            CancelRoute(port);
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                if (!listener.IsListening)
                {
                    return;
                }

                _logger.LogWarning(exception, "Proxy listener failed to accept a request");
                continue;
            }

            _ = Task.Run(() => HandleContextAsync(context, cancellationToken), CancellationToken.None);
        }
    }

    private async Task HandleContextAsync(HttpListenerContext context, CancellationToken lifetimeToken)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            if (request.RemoteEndPoint is not { } remote || !IsLoopback(remote.Address))
            {
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                response.ContentLength64 = 0;
                return;
            }

            if (_proxyLogger.IsEnabled)
            {
                _proxyLogger.LogRequest(request.HttpMethod, request.Url?.AbsolutePath ?? "/");
            }

            if (!_routeStore.TryGetByHost(request.Url?.Host ?? string.Empty, out var route)
                || route is null
                || !route.IsActive)
            {
                await _localResponseWriter.WriteOriginUnavailableAsync(request, response, lifetimeToken)
                    .ConfigureAwait(false);
                return;
            }

            if (IsReadinessRequest(request))
            {
                await _localResponseWriter.WriteReadinessAsync(request, response, lifetimeToken)
                    .ConfigureAwait(false);
                return;
            }

            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                lifetimeToken,
                GetRouteToken(route.Port));
            var cancellationToken = requestCancellation.Token;
            var clientIdentity = _clientIdentityProvider.Create(request, route.Session);
            if (!await _accessGate.AuthorizeAsync(context, route, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            var trafficActivity = new ProxyTrafficActivity(_trafficStatsService, route.Port, clientIdentity);
            var result = await _webSocketProxyHandler
                .HandleAsync(context, route.Route, trafficActivity, cancellationToken)
                .ConfigureAwait(false);
            if (result == ProxyHandleResult.NotHandled)
            {
                result = await _httpProxyHandler
                    .ProxyAsync(context, route.Route, trafficActivity, cancellationToken)
                    .ConfigureAwait(false);
            }

            await WriteFailureAsync(context, result, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The visitor may have gone, or the route was stopped mid-request; either way the
            // connection is cut rather than left half-written.
            if (!lifetimeToken.IsCancellationRequested && exception is not OperationCanceledException)
            {
                _proxyLogger.LogError("Proxy request failed.", exception);
            }

            try
            {
                // Sent only when nothing was sent yet; the listener writes the headers on close.
                response.StatusCode = (int)HttpStatusCode.BadGateway;
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                response.Abort();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // Already aborted, or the connection now belongs to a WebSocket.
            }
        }
    }

    /// <summary>
    /// A failed origin gets the unavailable page, or a bare 504 on a timeout, as long as nothing
    /// was sent yet; after that the connection is cut.
    /// </summary>
    private async Task WriteFailureAsync(HttpListenerContext context, ProxyHandleResult result, CancellationToken cancellationToken)
    {
        if (result is not (ProxyHandleResult.BadGateway or ProxyHandleResult.GatewayTimeout))
        {
            return;
        }

        try
        {
            if (result == ProxyHandleResult.GatewayTimeout)
            {
                context.Response.StatusCode = (int)HttpStatusCode.GatewayTimeout;
                context.Response.ContentLength64 = 0;
                return;
            }

            await _localResponseWriter.WriteOriginUnavailableAsync(context.Request, context.Response, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            context.Response.Abort();
        }
    }

    private static bool IsReadinessRequest(HttpListenerRequest request) =>
        (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
        && string.Equals(request.Url?.AbsolutePath, ReadinessPath, StringComparison.Ordinal);

    private CancellationToken GetRouteToken(int port) =>
        _routeCancellations.GetOrAdd(port, _ => new CancellationTokenSource()).Token;

    private void CancelRoute(int port)
    {
        if (_routeCancellations.TryRemove(port, out var cancellation))
        {
            // Not disposed: a request may be linking to its token at this moment.
            cancellation.Cancel();
        }
    }

    private static bool IsLoopback(IPAddress address) =>
        IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);

    private static int GetFreeLoopbackPort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Feeds one request's activity into the link's traffic stats under its visitor identity.
    /// </summary>
    private sealed class ProxyTrafficActivity(
        IPublicLinkTrafficStatsService trafficStatsService,
        int port,
        ProxyClientIdentity clientIdentity) : IProxyTrafficActivity
    {
        private PublicLinkTrafficRequestRegistration? _registration;

        public void RecordRequest(PublicLinkTrafficRequestActivity activity)
        {
            _registration = trafficStatsService.RecordRequest(port, clientIdentity, activity);
        }

        public void RemoveRecentRequestActivity()
        {
            if (_registration is not null)
            {
                trafficStatsService.RemoveRecentActivity(_registration);
            }
        }

        public IDisposable TrackOpenConnection()
        {
            return trafficStatsService.TrackOpenConnection(port, clientIdentity);
        }
    }
}
