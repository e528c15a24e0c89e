using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IApiDiscoveryService
{
    /// <summary>
    /// Returns the first probe that classifies as an API, or null.
    /// </summary>
    Task<HttpProbeResult?> DiscoverAsync(
        PortInfo portInfo,
        HttpProbeResult rootProbe,
        CancellationToken cancellationToken = default);
}
