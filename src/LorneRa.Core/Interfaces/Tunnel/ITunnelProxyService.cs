/*
 * Route operations for the tunnel proxy, plus EnsureStartedAsync, which returns a string.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelProxyService
{
    Task<string> EnsureStartedAsync();
    void Activate(TunnelProxyRoute route);
    void Deactivate(int port);

    bool UpdatePasswordProtection(
        int port,
        TunnelPasswordProtection passwordProtection);

    void Remove(int port);
    void RemoveAll();
}
