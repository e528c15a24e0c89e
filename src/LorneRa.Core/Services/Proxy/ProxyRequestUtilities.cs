using System.Collections.Specialized;
using System.Net;

namespace LorneRa.Core.Services.Proxy;

internal static class ProxyRequestUtilities
{
    /// <summary>
    /// Headers that belong to one connection and are never forwarded (RFC 9110 section 7.6.1).
    /// </summary>
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection",
        "Keep-Alive",
        "Proxy-Authenticate",
        "Proxy-Authorization",
        "Proxy-Connection",
        "TE",
        "Trailer",
        "Transfer-Encoding",
        "Upgrade"
    };

    /// <summary>
    /// The origin's scheme, host and port with the request's path and query. A path on the origin
    /// is kept in front, so origin "http://localhost:3000/app" and request "/a?b=1" give
    /// "http://localhost:3000/app/a?b=1".
    /// </summary>
    public static Uri CreateTargetUri(HttpListenerRequest request, string originUrl)
    {
        var origin = new Uri(originUrl, UriKind.Absolute);
        var pathAndQuery = request.RawUrl ?? "/";
        // A request line may carry an absolute URL; only its path and query are used.
        if (Uri.TryCreate(pathAndQuery, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            pathAndQuery = absolute.PathAndQuery;
        }

        if (!pathAndQuery.StartsWith('/'))
        {
            pathAndQuery = "/" + pathAndQuery;
        }

        return new Uri(origin.GetLeftPart(UriPartial.Authority) + origin.AbsolutePath.TrimEnd('/') + pathAndQuery);
    }

    /// <summary>
    /// The header names listed in the Connection header, which are hop-by-hop for this request.
    /// </summary>
    public static IReadOnlySet<string> GetConnectionHeaderNames(NameValueCollection headers)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = headers.GetValues("Connection");
        if (values is null)
        {
            return names;
        }

        foreach (var value in values)
        {
            foreach (var name in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                names.Add(name);
            }
        }

        return names;
    }

    public static bool IsHopByHopHeader(string name, IReadOnlySet<string> connectionHeaderNames) =>
        HopByHopHeaders.Contains(name) || connectionHeaderNames.Contains(name);
}
