/*
 * Reconciles tunnels with the list of local apps that discovery found.
 */
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelLifecycleService
{
    Task ReconcileAsync(IReadOnlyList<LocalApp> discoveredApps);
}
