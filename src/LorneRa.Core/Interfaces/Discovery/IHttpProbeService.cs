using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IHttpProbeService
{
    /// <summary>
    /// Probes one URL, falling back to HTTPS when the policy says so. With followRedirects, local
    /// redirects are followed and the last answer is returned. Never throws for network errors:
    /// the result then has IsHttp false and a FailureReason.
    /// </summary>
    Task<HttpProbeResult> ProbeAsync(Uri uri, bool followRedirects, CancellationToken cancellationToken);
}
