/*
 * Adds a form of the WebSocket proxy that takes a traffic activity sink and returns a handling
 * result.
 */
using System.Net;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IWebSocketProxyHandler : IWebSocketProxy
{
    Task<ProxyHandleResult> HandleAsync(
        HttpListenerContext context,
        TunnelProxyRoute route,
        IProxyTrafficActivity trafficActivity,
        CancellationToken cancellationToken);
}
