/*
 * Adds X-Forwarded-Host, -Proto, -Port and -For headers to requests sent through a tunnel route,
 * describing the route's public URL and the caller's address. Both enrichers first parse the
 * route's PublicUrl as an absolute URI and add nothing when that fails. They then pass that URI
 * and the incoming remote address to the shared utility, which builds the same header values for
 * both. HTTP requests use the HttpHeaders overload, which replaces or merges existing headers,
 * while WebSocket handshakes use the delegate overload, which calls SetRequestHeader for each
 * header.
 */
using System.Net;
using System.Net.Http.Headers;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

public sealed class ForwardedHeadersEnricher
    : IProxyRequestEnricher
{
    public void Enrich(
        HttpRequestMessage outgoing,
        HttpListenerRequest incoming,
        TunnelProxyRoute route,
        Uri target)
    {
        var publicUri = ForwardedHeaderUtilities
            .TryCreatePublicUri(route.PublicUrl);
        // A relative or malformed PublicUrl leaves the request without any forwarded headers; the
        // target URI is not used as a fallback.
        if (publicUri is null)
        {
            return;
        }

        ForwardedHeaderUtilities.Apply(
            outgoing.Headers,
            publicUri,
            incoming.RemoteEndPoint?.Address);
    }
}

public sealed class ForwardedHeadersWebSocketEnricher
    : IProxyWebSocketRequestEnricher
{
    public void Enrich(
        System.Net.WebSockets.ClientWebSocketOptions outgoing,
        HttpListenerRequest incoming,
        TunnelProxyRoute route,
        Uri target)
    {
        var publicUri = ForwardedHeaderUtilities
            .TryCreatePublicUri(route.PublicUrl);
        if (publicUri is null)
        {
            return;
        }

        // Through this overload X-Forwarded-For carries only the caller's address, because nothing
        // already set on the options is merged in as the HttpHeaders path does.
        ForwardedHeaderUtilities.Apply(
            (name, value) => TrySetHeader(
                outgoing,
                name,
                value),
            publicUri,
            incoming.RemoteEndPoint?.Address);
    }

    private static void TrySetHeader(
        System.Net.WebSockets.ClientWebSocketOptions options,
        string name,
        string value)
    {
        // Any exception from SetRequestHeader is discarded, so a rejected header is skipped and
        // the remaining headers are still attempted.
        try
        {
            options.SetRequestHeader(name, value);
        }
        catch
        {
        }
    }
}

internal static class ForwardedHeaderUtilities
{
    public static void Apply(
        HttpHeaders headers,
        Uri publicUri,
        IPAddress? remoteAddress)
    {
        Set(headers, "X-Forwarded-Host", GetHost(publicUri));
        Set(headers, "X-Forwarded-Proto", publicUri.Scheme);
        Set(
            headers,
            "X-Forwarded-Port",
            GetPort(publicUri));
        // With no remote endpoint, any X-Forwarded-For chain already present is left as is;
        // otherwise this hop's address is added after the earlier ones.
        if (remoteAddress is not null)
        {
            Append(
                headers,
                "X-Forwarded-For",
                remoteAddress.ToString());
        }
    }

    public static void Apply(
        Action<string, string> setHeader,
        Uri publicUri,
        IPAddress? remoteAddress)
    {
        setHeader("X-Forwarded-Host", GetHost(publicUri));
        setHeader("X-Forwarded-Proto", publicUri.Scheme);
        setHeader("X-Forwarded-Port", GetPort(publicUri));
        if (remoteAddress is not null)
        {
            setHeader(
                "X-Forwarded-For",
                remoteAddress.ToString());
        }
    }

    public static Uri? TryCreatePublicUri(
        string publicUrl) =>
        Uri.TryCreate(
            publicUrl,
            UriKind.Absolute,
            out var publicUri)
            ? publicUri
            : null;

    /// <summary>
    /// Matches case-insensitively against loopback names and accepts the IPv6 loopback both with
    /// and without brackets.
    /// </summary>
    public static bool IsLocalhost(Uri uri) =>
        uri.Host.Equals(
            "localhost",
            StringComparison.OrdinalIgnoreCase) ||
        uri.Host.Equals(
            "127.0.0.1",
            StringComparison.OrdinalIgnoreCase) ||
        uri.Host.Equals(
            "::1",
            StringComparison.OrdinalIgnoreCase) ||
        uri.Host.Equals(
            "[::1]",
            StringComparison.OrdinalIgnoreCase);

    private static string GetHost(Uri uri)
    {
        var host = uri.Host.Contains(
                       ':',
                       StringComparison.Ordinal) &&
                   !uri.Host.StartsWith(
                       "[",
                       StringComparison.Ordinal)
            ? $"[{uri.Host}]"
            : uri.Host;

        return uri.IsDefaultPort
            ? host
            : $"{host}:{uri.Port}";
    }

    private static string GetPort(Uri uri)
    {
        if (!uri.IsDefaultPort)
        {
            return uri.Port.ToString();
        }

        // For a default port the number is written out: https gives "443" and every other scheme
        // gives "80".
        return uri.Scheme.Equals(
            Uri.UriSchemeHttps,
            StringComparison.OrdinalIgnoreCase)
            ? "443"
            : "80";
    }

    private static void Set(
        HttpHeaders headers,
        string name,
        string value)
    {
        // Removing first makes this value replace any copy carried over from the client, and
        // adding without validation stores the string exactly as given.
        headers.Remove(name);
        headers.TryAddWithoutValidation(name, value);
    }

    private static void Append(
        HttpHeaders headers,
        string name,
        string value)
    {
        var values = headers.TryGetValues(name, out var existing)
            ? existing.Concat([value])
                .ToArray()
            : [value];
        headers.Remove(name);
        headers.TryAddWithoutValidation(
            name,
            string.Join(", ", values));
    }
}
