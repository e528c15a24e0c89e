/*
 * Writes the responses the proxy produces locally instead of forwarding: a readiness reply, an
 * origin-unavailable page, a password prompt and a lockout notice.
 */
using System.Net;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyLocalResponseWriter
{
    Task WriteReadinessAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        CancellationToken cancellationToken);

    Task WriteOriginUnavailableAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        CancellationToken cancellationToken);

    /// <summary>
    /// The invalidPassword flag and returnUrl go into the prompt response along with the request.
    /// </summary>
    Task WritePasswordRequiredAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        bool invalidPassword,
        string returnUrl,
        CancellationToken cancellationToken);

    /// <summary>
    /// retryAfter carries how long the client must wait before trying again.
    /// </summary>
    Task WritePasswordAttemptsLockedAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        TimeSpan retryAfter,
        CancellationToken cancellationToken);
}
