/*
 * Counts failed password attempts for each route and client identity and reports lockouts from
 * that count.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyPasswordAttemptLimiter
{
    TunnelPasswordLockout GetLockout(
        TunnelProxyRouteState route,
        ProxyClientIdentity identity);

    /// <summary>
    /// Returns the lockout state as it stands after this failure is counted.
    /// </summary>
    TunnelPasswordLockout RecordFailedAttempt(
        TunnelProxyRouteState route,
        ProxyClientIdentity identity);

    /// <summary>
    /// Clears the failure record for this route and identity.
    /// </summary>
    void Reset(
        TunnelProxyRouteState route,
        ProxyClientIdentity identity);
}
