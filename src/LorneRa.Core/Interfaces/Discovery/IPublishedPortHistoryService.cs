namespace LorneRa.Core.Interfaces.Discovery;

public interface IPublishedPortHistoryService
{
    /// <summary>
    /// Ports that were published before; loaded from the store on first use.
    /// </summary>
    Task<IReadOnlySet<int>> GetPublishedPortsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Remembers a port when one of its apps is published.
    /// </summary>
    Task RecordPublishedPortAsync(int port, CancellationToken cancellationToken = default);
}
