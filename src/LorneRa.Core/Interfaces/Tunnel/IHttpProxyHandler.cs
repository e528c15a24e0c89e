using System.Net;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IHttpProxyHandler
{
    /// <summary>
    /// Forwards the request to the route's origin and copies the answer back.
    /// </summary>
    Task<ProxyHandleResult> ProxyAsync(
        HttpListenerContext context,
        TunnelProxyRoute route,
        IProxyTrafficActivity trafficActivity,
        CancellationToken cancellationToken);
}
