using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IHttpProbeTransport
{
    /// <summary>
    /// Sends one GET without following redirects or using a proxy, and returns the raw answer
    /// (status, headers, content type, body snippet, redirect location). Network failures give
    /// IsHttp false with a FailureReason; only the caller's cancellation throws.
    /// </summary>
    Task<HttpProbeResult> SendAsync(
        Uri uri,
        TimeSpan timeout,
        bool allowInvalidCertificate,
        CancellationToken cancellationToken);
}
