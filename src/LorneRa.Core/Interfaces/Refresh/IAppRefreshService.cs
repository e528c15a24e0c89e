using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Refresh;

public interface IAppRefreshService
{
    /// <summary>
    /// Raised from a background thread with the visible app list whenever it changes.
    /// </summary>
    event Action<IReadOnlyList<LocalApp>>? AppsUpdated;

    /// <summary>
    /// Starts the periodic refresh; a second call while running does nothing.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();
}
