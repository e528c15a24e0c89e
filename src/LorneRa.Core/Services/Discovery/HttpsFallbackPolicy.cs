using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// A TLS port that gets plain HTTP either drops the connection, answers with bytes that are no HTTP
/// (a TLS alert), or, like nginx, answers 400 naming HTTPS. Refused connections and timeouts are no
/// sign of TLS.
/// </summary>
public sealed class HttpsFallbackPolicy : IHttpsFallbackPolicy
{
    private static readonly string[] TlsHints = ["https", "tls", "ssl"];

    public bool ShouldTryHttps(HttpProbeResult httpProbe)
    {
        if (!string.Equals(httpProbe.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!httpProbe.IsHttp)
        {
            return httpProbe.FailureReason is nameof(HttpRequestError.ResponseEnded)
                or nameof(HttpRequestError.InvalidResponse);
        }

        return httpProbe.StatusCode == 400
               && TlsHints.Any(hint => httpProbe.BodySnippet?.Contains(hint, StringComparison.OrdinalIgnoreCase) == true);
    }
}
