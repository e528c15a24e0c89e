namespace LorneRa.Core.Interfaces.Discovery;

public interface IPublishedPortHistoryStore
{
    /// <summary>
    /// Empty when nothing was saved yet or the file cannot be read.
    /// </summary>
    Task<IReadOnlyList<int>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<int> ports, CancellationToken cancellationToken = default);
}
