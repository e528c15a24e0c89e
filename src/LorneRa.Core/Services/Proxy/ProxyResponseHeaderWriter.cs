using System.Net;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Copies the origin's response headers to the visitor's response. Hop-by-hop headers stay
/// behind, the body length is set through the listener's own properties, and a Location that
/// points back at the origin is turned into the same path on the public URL.
/// </summary>
public sealed class ProxyResponseHeaderWriter : IProxyResponseHeaderWriter
{
    private readonly IProxyLogger _logger;

    public ProxyResponseHeaderWriter(IProxyLogger logger)
    {
        _logger = logger;
    }

    public void WriteHeaders(
        HttpResponseMessage source,
        HttpListenerResponse target,
        TunnelProxyRoute route)
    {
        var connectionHeaders = new HashSet<string>(source.Headers.Connection, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in source.Headers.Concat(source.Content.Headers))
        {
            // The listener writes Content-Length and Transfer-Encoding from its own properties;
            // a copied header would be sent next to them.
            if (ProxyRequestUtilities.IsHopByHopHeader(name, connectionHeaders)
                || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var value in values)
            {
                try
                {
                    target.Headers.Add(
                        name,
                        name.Equals("Location", StringComparison.OrdinalIgnoreCase)
                            ? RewriteLocation(value, route)
                            : value);
                }
                catch (ArgumentException exception)
                {
                    _logger.LogError($"Response header {name} was not forwarded.", exception);
                }
            }
        }

        // A HEAD answer has no body whatever length it announces, so the listener gets neither a
        // length nor chunking for it.
        if (source.RequestMessage?.Method == HttpMethod.Head)
        {
            return;
        }

        if (source.Content.Headers.ContentLength is { } length)
        {
            target.ContentLength64 = length;
        }
        else if (source.StatusCode is not HttpStatusCode.NoContent and not HttpStatusCode.NotModified)
        {
            target.SendChunked = true;
        }
    }

    /// <summary>
    /// Only an absolute Location on the origin's own host and port (or on another loopback name
    /// for the same port) is rewritten; links to other sites are left alone.
    /// </summary>
    private static string RewriteLocation(string value, TunnelProxyRoute route)
    {
        var publicUri = ForwardedHeaderUtilities.TryCreatePublicUri(route.PublicUrl);
        if (publicUri is null
            || !Uri.TryCreate(value, UriKind.Absolute, out var location)
            || !Uri.TryCreate(route.OriginUrl, UriKind.Absolute, out var origin)
            || location.Port != origin.Port
            || !(location.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase)
                 || (ForwardedHeaderUtilities.IsLocalhost(location) && ForwardedHeaderUtilities.IsLocalhost(origin))))
        {
            return value;
        }

        return new UriBuilder(location)
        {
            Scheme = publicUri.Scheme,
            Host = publicUri.Host,
            Port = publicUri.Port
        }.Uri.AbsoluteUri;
    }
}
