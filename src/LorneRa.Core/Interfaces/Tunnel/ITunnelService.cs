/*
 * Adds request-based tunnel starts and a stop-all call to the public tunnel runtime.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelService : IPublicTunnelRuntime
{
    Task<TunnelResult> StartAsync(TunnelRequest request);
    Task StopAllAsync();
}
