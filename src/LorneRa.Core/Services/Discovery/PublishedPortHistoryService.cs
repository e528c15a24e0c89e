using LorneRa.Core.Interfaces.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// The most recently published ports, newest first and at most 20, loaded from the store once.
/// </summary>
public sealed class PublishedPortHistoryService : IPublishedPortHistoryService
{
    private const int MaxPorts = 20;

    private readonly IPublishedPortHistoryStore _store;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<int>? _ports;

    public PublishedPortHistoryService(IPublishedPortHistoryStore store)
    {
        _store = store;
    }

    public async Task<IReadOnlySet<int>> GetPublishedPortsAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await LoadAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RecordPublishedPortAsync(int port, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ports = await LoadAsync(cancellationToken).ConfigureAwait(false);
            ports.Remove(port);
            ports.Insert(0, port);
            if (ports.Count > MaxPorts)
            {
                ports.RemoveRange(MaxPorts, ports.Count - MaxPorts);
            }

            await _store.SaveAsync(ports.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<List<int>> LoadAsync(CancellationToken cancellationToken) =>
        _ports ??= (await _store.LoadAsync(cancellationToken).ConfigureAwait(false)).Distinct().ToList();
}
