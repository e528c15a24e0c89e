using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Interfaces.Diagnostics;

public interface IStartupDiagnosticsService
{
    /// <summary>
    /// Runs the startup checks in turn and returns the first fatal result, or a healthy one.
    /// </summary>
    Task<StartupDiagnosticsResult> RunAsync(CancellationToken cancellationToken = default);
}
