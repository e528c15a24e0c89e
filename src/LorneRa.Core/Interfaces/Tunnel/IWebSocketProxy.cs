/*
 * Proxies a WebSocket request on a listener context to a route; the call can be cancelled.
 */
using System.Net;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IWebSocketProxy
{
    Task ProxyAsync(
        HttpListenerContext context,
        TunnelProxyRoute route,
        CancellationToken cancellationToken);
}
