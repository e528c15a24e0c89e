using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Interfaces.Diagnostics;

public interface INetworkConnectivityDiagnosticsService
{
    /// <summary>
    /// Healthy, or a fatal result that explains the problem.
    /// </summary>
    Task<StartupDiagnosticsResult> CheckAsync(CancellationToken cancellationToken = default);
}
