/*
 * Forwards one HttpListener request to a route's origin over a shared HttpClient, streams the
 * origin's response back, and turns failures into ProxyHandleResult values instead of throwing.
 * ProxyAsync classifies the request, records it on the traffic activity, builds a copy of the
 * request without hop-by-hop and Host headers, lets the enricher add to it, then writes status,
 * headers and body to the listener response. Two separate limits apply: a total timeout that
 * covers the time until response headers arrive, and a per-read idle timeout while the body is
 * copied. Invalid origin certificates are accepted per request through a request option that the
 * handler's callback reads.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using System.Net;
using System.Net.Http;

namespace LorneRa.Core.Services.Proxy;

public sealed class HttpProxyHandler : IHttpProxyHandler, IDisposable
{
    /// <summary>
    /// One HttpClientHandler serves every route, so the per-route certificate flag has to travel on
    /// each request message for the callback in CreateHandler to see it.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> AllowInvalidOriginCertificateKey = new("AllowInvalidOriginCertificate");
    private readonly HttpClient _httpClient;
    private readonly IProxyTimeoutPolicy _timeoutPolicy;
    private readonly IProxyLogger _logger;
    private readonly IProxyRequestEnricher _requestEnricher;
    private readonly IProxyResponseHeaderWriter _responseHeaderWriter;
    private readonly IProxyTrafficClassifier _trafficClassifier;

    public HttpProxyHandler()
        : this(ProxyTimeoutPolicy.Default, NullProxyLogger.Instance)
    {
    }

    public HttpProxyHandler(IProxyTimeoutPolicy timeoutPolicy, IProxyLogger logger)
        : this(timeoutPolicy, logger, new ForwardedHeadersEnricher(), new ProxyResponseHeaderWriter(logger), new ProxyTrafficClassifier())
    {
    }

    /// <summary>
    /// The client's Timeout is infinite so HttpClient's built-in default cannot cut off
    /// long-running or streaming exchanges; all timeouts come from the policy through cancellation
    /// tokens.
    /// </summary>
    public HttpProxyHandler(
        IProxyTimeoutPolicy timeoutPolicy,
        IProxyLogger logger,
        IProxyRequestEnricher requestEnricher,
        IProxyResponseHeaderWriter responseHeaderWriter,
        IProxyTrafficClassifier trafficClassifier)
        : this(
            new HttpClient(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan },
            timeoutPolicy,
            logger,
            requestEnricher,
            responseHeaderWriter,
            trafficClassifier)
    {
    }

    /// <summary>
    /// Uses the no-op request enricher rather than the forwarded-headers enricher.
    /// </summary>
    internal HttpProxyHandler(HttpClient httpClient, IProxyTimeoutPolicy timeoutPolicy, IProxyLogger logger)
        : this(httpClient, timeoutPolicy, logger, NullProxyRequestEnricher.Instance, new ProxyResponseHeaderWriter(logger), new ProxyTrafficClassifier())
    {
    }

    internal HttpProxyHandler(
        HttpClient httpClient,
        IProxyTimeoutPolicy timeoutPolicy,
        IProxyLogger logger,
        IProxyRequestEnricher requestEnricher,
        IProxyResponseHeaderWriter responseHeaderWriter,
        IProxyTrafficClassifier trafficClassifier)
    {
        _httpClient = httpClient;
        _timeoutPolicy = timeoutPolicy;
        _logger = logger;
        _requestEnricher = requestEnricher;
        _responseHeaderWriter = responseHeaderWriter;
        _trafficClassifier = trafficClassifier;
    }

    public async Task<ProxyHandleResult> ProxyAsync(HttpListenerContext context, TunnelProxyRoute route, IProxyTrafficActivity trafficActivity, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(trafficActivity);
        // Persistent requests are recorded as ConnectionOnly, not Recent.
        var isPersistentRequest = _trafficClassifier.IsPersistentHttpRequest(context.Request);
        var isLongRunningRequest = _trafficClassifier.IsLongRunningHttpRequest(context.Request);
        trafficActivity.RecordRequest(
            isPersistentRequest
                ? PublicLinkTrafficRequestActivity.ConnectionOnly
                : PublicLinkTrafficRequestActivity.Recent);
        // A long-running request holds an open-connection lease for the whole call; the finally
        // block releases it.
        var activeConnection = isLongRunningRequest ? trafficActivity.TrackOpenConnection() : null;
        // Linked to the caller's token so caller cancellation still propagates, and the catch
        // filter below can tell the two causes apart.
        using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestTimeout.CancelAfter(GetRequestTimeout(context.Request));
        var target = ProxyRequestUtilities.CreateTargetUri(context.Request, route.OriginUrl);
        _logger.LogTarget(target);

        try
        {
            using var requestMessage = CreateForwardRequest(context.Request, route, target);
            _requestEnricher.Enrich(requestMessage, context.Request, route, target);
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered, and requestTimeout stops governing after this point.
            using var response = await _httpClient
                .SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token)
                .ConfigureAwait(false);

            context.Response.StatusCode = (int)response.StatusCode;
            _responseHeaderWriter.WriteHeaders(response, context.Response, route);
            // A response that turns out to be streaming is moved from the Recent count to an
            // open-connection lease, unless a lease is already held for a long-running request.
            if (activeConnection is null && _trafficClassifier.IsStreamingHttpResponse(response))
            {
                trafficActivity.RemoveRecentRequestActivity();
                activeConnection = trafficActivity.TrackOpenConnection();
            }

            // Passes the caller's token, not requestTimeout, so a long body is limited only by the
            // idle timeout between reads.
            await CopyResponseBodyAsync(
                    response,
                    context.Response.OutputStream,
                    GetBodyIdleTimeout(response),
                    cancellationToken)
                .ConfigureAwait(false);

            return ProxyHandleResult.Success;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && requestTimeout.IsCancellationRequested)
        {
            _logger.LogError("HTTP proxy timed out.", exception);
            return ProxyHandleResult.GatewayTimeout;
        }
        catch (TimeoutException exception)
        {
            _logger.LogError("HTTP proxy timed out.", exception);
            return ProxyHandleResult.GatewayTimeout;
        }
        catch (HttpRequestException exception)
        {
            _logger.LogError("HTTP upstream failed.", exception);
            return ProxyHandleResult.BadGateway;
        }
        catch (IOException exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError("HTTP proxy I/O failed.", exception);
            return ProxyHandleResult.BadGateway;
        }
        finally
        {
            // Releases whichever lease was taken, either up front or after detecting a streaming
            // response.
            activeConnection?.Dispose();
        }
    }

    /// <summary>
    /// Disposes the HttpClient, including one passed to an internal constructor.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    private static HttpRequestMessage CreateForwardRequest(HttpListenerRequest source, TunnelProxyRoute route, Uri target)
    {
        var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), target);

        request.Options.Set(AllowInvalidOriginCertificateKey, route.AllowInvalidOriginCertificate);

        // Names listed in the incoming Connection header are passed to the hop-by-hop check
        // alongside the fixed set.
        var requestConnectionHeaders = ProxyRequestUtilities.GetConnectionHeaderNames(source.Headers);
        foreach (var name in source.Headers.AllKeys)
        {
            if (name is null
                || ProxyRequestUtilities.IsHopByHopHeader(name, requestConnectionHeaders)
                || name.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Content headers such as Content-Type are rejected by request headers, so
            // TryAddWithoutValidation just skips them here; CopyRequestContentHeaders carries them
            // on the content.
            request.Headers.TryAddWithoutValidation(name, source.Headers[name]);
        }

        if (source.HasEntityBody)
        {
            // Wraps the listener input stream directly, so the body is streamed and can be read
            // only once.
            request.Content = new StreamContent(source.InputStream);
            CopyRequestContentHeaders(source, request.Content);
        }

        return request;
    }

    private static void CopyRequestContentHeaders(HttpListenerRequest source, HttpContent content)
    {
        var requestConnectionHeaders = ProxyRequestUtilities.GetConnectionHeaderNames(source.Headers);
        if (!string.IsNullOrWhiteSpace(source.ContentType))
        {
            content.Headers.TryAddWithoutValidation("Content-Type", source.ContentType);
        }

        // ContentLength64 is -1 when the length is unknown, as with chunked bodies, and then no
        // length is set.
        if (source.ContentLength64 >= 0)
        {
            content.Headers.ContentLength = source.ContentLength64;
        }

        foreach (var name in source.Headers.AllKeys)
        {
            // Only Content-* headers are copied; Content-Type and Content-Length were already set
            // from the parsed properties above.
            if (name is null
                || !name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
                || ProxyRequestUtilities.IsHopByHopHeader(name, requestConnectionHeaders)
                || name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            content.Headers.TryAddWithoutValidation(name, source.Headers[name]);
        }
    }

    private TimeSpan GetRequestTimeout(HttpListenerRequest request)
    {
        return _trafficClassifier.IsLongRunningHttpRequest(request)
            ? _timeoutPolicy.HttpLongRunningRequestTimeout
            : _timeoutPolicy.HttpRequestTimeout;
    }

    private TimeSpan GetBodyIdleTimeout(HttpResponseMessage response)
    {
        return _trafficClassifier.IsStreamingHttpResponse(response)
            ? _timeoutPolicy.HttpStreamingBodyIdleTimeout
            : _timeoutPolicy.HttpBodyIdleTimeout;
    }

    /// <summary>
    /// Each read gets a fresh idle token, so the limit measures the gap between chunks, not the
    /// total time. With a 30 s idle timeout, a body sending a chunk every 5 s for ten minutes
    /// completes, while a 31 s silence throws TimeoutException.
    /// </summary>
    private async Task CopyResponseBodyAsync(
        HttpResponseMessage response,
        Stream destination,
        TimeSpan idleTimeout,
        CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[65536];
        while (true)
        {
            using var idleCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            idleCancellation.CancelAfter(idleTimeout);
            int read;
            try
            {
                read = await source.ReadAsync(buffer, 0, buffer.Length, idleCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && idleCancellation.IsCancellationRequested)
            {
                _logger.LogError("HTTP proxy response body idle timeout.", exception);
                throw new TimeoutException("The origin response body was idle for too long.", exception);
            }

            // A zero-byte read marks the end of the origin body.
            if (read == 0)
            {
                break;
            }

            // Writes to the client are bound only by the caller's token, with no idle limit.
            await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Redirects are not followed, so 3xx responses pass through to the client. The callback
    /// accepts a certificate with no policy errors, or with errors only when the request carries
    /// the option set to true; a missing option counts as false.
    /// </summary>
    private static HttpClientHandler CreateHandler()
    {
        return new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = static (request, _, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None ||
                (request.Options.TryGetValue<bool>(AllowInvalidOriginCertificateKey, out var allow) && allow)
        };
    }
}
