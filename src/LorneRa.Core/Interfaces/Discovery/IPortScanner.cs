namespace LorneRa.Core.Interfaces.Discovery;

public interface IPortScanner
{
    /// <summary>
    /// One entry per listening port number, as ListeningPortInfo so owner changes can be seen.
    /// </summary>
    Task<IReadOnlyList<PortInfo>> ScanAsync(CancellationToken cancellationToken = default);
}
