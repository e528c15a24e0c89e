namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A route as the proxy sees it at one moment. The route store replaces the whole state when the
/// route changes, so a request works on one consistent snapshot. Session stays the same for as long
/// as the route is kept.
/// </summary>
public sealed record TunnelProxyRouteState(
    TunnelProxyRoute Route,
    bool IsActive,
    TunnelProxySession Session)
{
    public int Port => Route.Port;

    public TunnelPasswordProtection PasswordProtection => Route.PasswordProtection;
}
