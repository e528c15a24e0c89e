using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Fatal when this computer refuses local connections: the app lists apps and serves public links
/// through loopback.
/// </summary>
public sealed class LoopbackDiagnosticsService : ILoopbackDiagnosticsService
{
    private readonly ILoopbackListenerProbe _probe;

    public LoopbackDiagnosticsService(ILoopbackListenerProbe probe)
    {
        _probe = probe;
    }

    public async Task<StartupDiagnosticsResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var result = await _probe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        return result.Succeeded
            ? StartupDiagnosticsResult.Healthy
            : StartupDiagnosticsResult.Fatal(
                StartupDiagnosticsIssue.LoopbackUnavailable,
                "Local connections are blocked",
                "LorneRa can't open a connection on this computer (127.0.0.1).",
                "Security software or a firewall may be blocking local connections. Allow LorneRa, then try again.",
                $"Loopback listener probe failed: {result.Error}",
                StartupDiagnosticsSecondaryAction.OpenLogsFolder);
    }
}
