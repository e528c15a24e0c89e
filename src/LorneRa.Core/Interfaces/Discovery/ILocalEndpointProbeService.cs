using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface ILocalEndpointProbeService
{
    /// <summary>
    /// Probes the root of a listening port on the matching loopback address, within the per-port
    /// budget.
    /// </summary>
    Task<HttpProbeResult> ProbeRootAsync(PortInfo port, CancellationToken cancellationToken);
}
