namespace LorneRa.Core.Interfaces.Discovery;

public interface IListeningPortProvider
{
    /// <summary>
    /// TCP listeners on this computer. Providers that know the owner return ListeningPortInfo with
    /// a Process that carries at least its ProcessId.
    /// </summary>
    IReadOnlyList<PortInfo> GetListeningPorts();
}
