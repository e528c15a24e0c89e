/*
 * Access gate that admits every request: AuthorizeAsync completes synchronously with true and
 * ignores the context, route and token.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LorneRa.Core.Services.Proxy;

public sealed class NullProxyAccessGate : IProxyAccessGate
{
    public static NullProxyAccessGate Instance { get; } = new();

    public Task<bool> AuthorizeAsync(
        HttpListenerContext context,
        TunnelProxyRouteState route,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
