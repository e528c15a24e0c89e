using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Interfaces.Diagnostics;

public interface INetworkConnectivityProbe
{
    /// <summary>
    /// The HTTPS address the probe requests.
    /// </summary>
    Uri Target { get; }

    Task<NetworkConnectivityProbeResult> ProbeAsync(CancellationToken cancellationToken = default);
}
