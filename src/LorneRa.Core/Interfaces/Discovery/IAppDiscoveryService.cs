using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IAppDiscoveryService
{
    /// <summary>
    /// Probes one listening port and returns the app found there, or null when none passes the
    /// filters.
    /// </summary>
    Task<DiscoveredLocalApp?> DiscoverAsync(PortInfo port, CancellationToken cancellationToken = default);
}
