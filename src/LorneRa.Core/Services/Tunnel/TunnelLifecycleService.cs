/*
 * Removes public tunnels whose local app has disappeared by comparing each runtime's active tunnel
 * ports with the ports of the discovered apps. ReconcileAsync runs one reconcile at a time, asks
 * every runtime for its active tunnels and passes their ports to DeactivateMissingTunnelsAsync,
 * which deactivates each port no discovered app uses. Failures are gathered per runtime and per
 * port so the remaining work still runs, and the first one is rethrown at the end.
 * TaskFaultObserver attaches a continuation that reads a faulted task's exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Coordinates discovery-driven tunnel cleanup without embedding provider-specific runtime logic.
/// </summary>
public sealed class TunnelLifecycleService : ITunnelLifecycleService
{
    private readonly IReadOnlyList<IPublicTunnelRuntime> _tunnelRuntimes;
    private readonly ILogger<TunnelLifecycleService> _logger;

    /// <summary>
    /// A single slot makes overlapping reconciles queue: a second caller waits here until the first
    /// releases it in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public TunnelLifecycleService(IEnumerable<IPublicTunnelRuntime> tunnelRuntimes)
        : this(tunnelRuntimes, NullLogger<TunnelLifecycleService>.Instance)
    {
    }

    public TunnelLifecycleService(
        IEnumerable<IPublicTunnelRuntime> tunnelRuntimes,
        ILogger<TunnelLifecycleService> logger)
    {
        // ToArray enumerates the runtimes once, at construction. A null sequence throws, while a
        // null logger falls back to the no-op logger.
        _tunnelRuntimes = tunnelRuntimes?.ToArray()
            ?? throw new ArgumentNullException(nameof(tunnelRuntimes));
        _logger = logger ?? NullLogger<TunnelLifecycleService>.Instance;
    }

    public async Task ReconcileAsync(IReadOnlyList<LocalApp> discoveredApps)
    {
        await _lock.WaitAsync();
        try
        {
            _logger.LogDebug(
                "Tunnel reconcile started discoveredApps={DiscoveredApps}",
                discoveredApps.Count);

            // Duplicate ports collapse in the set, so two apps on 5000 yield just {5000}, and the
            // lookups below are constant-time.
            var discoveredPorts = discoveredApps
                .Select(app => app.Port)
                .ToHashSet();

            var activeTunnelCount = 0;
            Exception? firstException = null;

            foreach (var runtime in _tunnelRuntimes)
            {
                try
                {
                    var activeTunnels = await runtime.GetActiveTunnelsAsync();
                    activeTunnelCount += activeTunnels.Count;

                    await DeactivateMissingTunnelsAsync(
                        discoveredPorts,
                        runtime,
                        activeTunnels.Select(tunnel => tunnel.Port));
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept and the loop continues, so one broken runtime
                    // does not stop cleanup on the others.
                    firstException ??= ex;
                }
            }

            _logger.LogDebug(
                "Tunnel reconcile completed discoveredApps={DiscoveredApps} tunnelRuntimes={TunnelRuntimes} activeTunnels={ActiveTunnels}",
                discoveredApps.Count,
                _tunnelRuntimes.Count,
                activeTunnelCount);

            if (firstException is not null)
            {
                // Rethrows with the original stack trace once every runtime has been tried and the
                // completion has been logged. The finally block still releases the lock.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstException).Throw();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task DeactivateMissingTunnelsAsync(
        HashSet<int> discoveredPorts,
        IPublicTunnelRuntime runtime,
        IEnumerable<int> activePorts)
    {
        Exception? firstException = null;
        var runtimeName = runtime.GetType().Name;

        foreach (var port in activePorts)
        {
            // With discovered {3000, 5000} and active {3000, 8080}, only 8080 is deactivated.
            if (!discoveredPorts.Contains(port))
            {
                try
                {
                    _logger.LogInformation(
                        "Tunnel deactivate requested runtime={Runtime} port={Port} reason=AppMissingFromDiscovery",
                        runtimeName,
                        port);

                    await runtime.DeactivateAsync(port);

                    _logger.LogInformation(
                        "Tunnel deactivated runtime={Runtime} port={Port} reason=AppMissingFromDiscovery",
                        runtimeName,
                        port);
                }
                catch (Exception ex)
                {
                    // A failing port does not stop the other deactivations. The rethrow below
                    // reaches the per-runtime catch in ReconcileAsync.
                    firstException ??= ex;
                }
            }
        }

        if (firstException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstException).Throw();
        }
    }
}

internal abstract class TunnelOperation
{
    protected TunnelOperation(int port)
    {
        Port = port;
    }

    public int Port { get; }
}

internal static class TaskFaultObserver
{
    public static void Observe(Task task)
    {
        // Reading Exception marks the fault as observed. The continuation runs only for faulted
        // tasks, inline where possible, on the default scheduler.
        task.ContinueWith(
            completedTask => completedTask.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
