/*
 * Starts a tunnel process from a binary for a request, returning a tunnel result, and stops it.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelProcess
{
    Task<TunnelResult> StartAsync(string binaryPath, TunnelRequest request);
    Task StopAsync();
}
