/*
 * Manages public link sessions: starting one from a tunnel request, listing active tunnels, and
 * deactivating a session or changing its password protection by port.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Hosting.Interfaces.Sharing;

public interface IPublicLinkSessionService
{
    Task<TunnelResult> StartAsync(TunnelRequest request);
    Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync();
    Task DeactivateAsync(int port);
    Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection);
}
