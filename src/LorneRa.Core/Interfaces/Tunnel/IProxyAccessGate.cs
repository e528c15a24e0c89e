/*
 * Decides for one listener request whether the client may reach the given route; the bool result
 * is the verdict.
 */
using System.Net;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyAccessGate
{
    Task<bool> AuthorizeAsync(
        HttpListenerContext context,
        TunnelProxyRouteState route,
        CancellationToken cancellationToken);
}
