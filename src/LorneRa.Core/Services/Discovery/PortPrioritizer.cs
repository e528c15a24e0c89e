using LorneRa.Core.Interfaces.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Published-before ports first, so they are probed even when the pass budget runs out; then by
/// port number.
/// </summary>
public sealed class PortPrioritizer : IPortPrioritizer
{
    public IReadOnlyList<PortInfo> Prioritize(IReadOnlyList<PortInfo> ports, IReadOnlySet<int> preferredPorts) =>
        ports
            .OrderBy(port => preferredPorts.Contains(port.Port) ? 0 : 1)
            .ThenBy(port => port.Port)
            .ToList();
}
