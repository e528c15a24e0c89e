/*
 * Stores proxy routes changed by port and looked up by host; UpdatePasswordProtection and
 * TryGetByHost report their outcome as a bool.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelProxyRouteStore
{
    void Activate(TunnelProxyRoute route);
    void Deactivate(int port);
    bool UpdatePasswordProtection(
        int port,
        TunnelPasswordProtection passwordProtection);

    void Remove(int port);
    void RemoveAll();
    bool TryGetByHost(string host, out TunnelProxyRouteState? route);
}
