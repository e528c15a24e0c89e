using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IDiscoveryNoisePolicy
{
    /// <summary>
    /// True for listeners never worth probing: this app's own ports, cloudflared's, and
    /// listeners bound to an address the loopback probes cannot reach.
    /// </summary>
    bool IsNoise(PortInfo port);

    DiscoveryProcessClassification Classify(ProcessMetadata? process);
}
