namespace LorneRa.Core.Interfaces.Discovery;

public interface IPortPrioritizer
{
    /// <summary>
    /// Orders ports for probing: preferred (published before) ports first.
    /// </summary>
    IReadOnlyList<PortInfo> Prioritize(IReadOnlyList<PortInfo> ports, IReadOnlySet<int> preferredPorts);
}
