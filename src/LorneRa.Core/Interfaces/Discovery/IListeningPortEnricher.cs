namespace LorneRa.Core.Interfaces.Discovery;

public interface IListeningPortEnricher
{
    /// <summary>
    /// Returns every port as a ListeningPortInfo, with full process metadata where its owner is
    /// known.
    /// </summary>
    IReadOnlyList<PortInfo> Enrich(IReadOnlyList<PortInfo> ports);
}
