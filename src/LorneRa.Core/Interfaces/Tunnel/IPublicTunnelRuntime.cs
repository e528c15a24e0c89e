/*
 * Operations shared by tunnel services: list the active tunnels and, keyed by local port,
 * deactivate one or change its password protection.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicTunnelRuntime
{
    Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync();
    Task DeactivateAsync(int port);
    Task UpdatePasswordProtectionAsync(
        int port,
        TunnelPasswordProtection passwordProtection);
}
