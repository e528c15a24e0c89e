/*
 * Adds token-based tunnel starts, a proxy origin and a stop-all call to the public tunnel runtime.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface IManagedTunnelService : IPublicTunnelRuntime
{
    Task<string> EnsureProxyOriginAsync();
    Task<Models.Tunnel.TunnelResult> StartAsync(Models.Tunnel.ManagedTunnelRequest request);
    Task StopAllAsync();
}
