using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Models.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Checks loopback, then the system proxy, then the network, and stops at the first fatal result,
/// which it also writes to the support log.
/// </summary>
public sealed class StartupDiagnosticsService : IStartupDiagnosticsService
{
    private readonly ILoopbackDiagnosticsService _loopback;
    private readonly IProxyDiagnosticsService _proxy;
    private readonly INetworkConnectivityDiagnosticsService _network;
    private readonly ILogger<StartupDiagnosticsService> _logger;

    public StartupDiagnosticsService(
        ILoopbackDiagnosticsService loopback,
        IProxyDiagnosticsService proxy,
        INetworkConnectivityDiagnosticsService network,
        ILogger<StartupDiagnosticsService> logger)
    {
        _loopback = loopback;
        _proxy = proxy;
        _network = network;
        _logger = logger;
    }

    public async Task<StartupDiagnosticsResult> RunAsync(CancellationToken cancellationToken = default)
    {
        var result = await _loopback.CheckAsync(cancellationToken).ConfigureAwait(false);
        if (!result.IsFatal)
        {
            result = await _proxy.CheckAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!result.IsFatal)
        {
            result = await _network.CheckAsync(cancellationToken).ConfigureAwait(false);
        }

        if (result.IsFatal)
        {
            _logger.LogWarning(
                "Startup diagnostics failed: {Issue}. {Details}",
                result.Issue,
                result.TechnicalDetails);
        }
        else
        {
            _logger.LogInformation("Startup diagnostics passed.");
        }

        return result;
    }
}
