using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Interfaces.Refresh;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Refresh;

/// <summary>
/// Rescans the listening ports every two seconds on a background loop, probes the ports the
/// tracker says are due (published-before ports first, a few at a time, within the pass budget),
/// and when the visible list changes raises AppsUpdated and lets the tunnels follow it. A port cut
/// off by the pass budget is not counted as a miss, so it is simply probed on the next pass.
/// </summary>
public sealed class AppRefreshService : IAppRefreshService, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IPortScanner _portScanner;
    private readonly IAppDiscoveryService _appDiscoveryService;
    private readonly IPortPrioritizer _portPrioritizer;
    private readonly IPublishedPortHistoryService _publishedPortHistoryService;
    private readonly ILocalAppNormalizer _appNormalizer;
    private readonly IDiscoveredAppDeduplicator _appDeduplicator;
    private readonly IDiscoveredAppVisibilityPolicy _visibilityPolicy;
    private readonly ITunnelLifecycleService _tunnelLifecycleService;
    private readonly IDiscoveryBudgetPolicy _budgetPolicy;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AppRefreshService> _logger;
    private readonly AppRefreshStateTracker _tracker;
    private readonly object _gate = new();
    private CancellationTokenSource? _stopSource;
    private Task? _loop;
    private IReadOnlyList<LocalApp>? _lastApps;

    public AppRefreshService(
        IPortScanner portScanner,
        IAppDiscoveryService appDiscoveryService,
        IPortPrioritizer portPrioritizer,
        IPublishedPortHistoryService publishedPortHistoryService,
        ILocalAppNormalizer appNormalizer,
        IDiscoveredAppDeduplicator appDeduplicator,
        IDiscoveredAppVisibilityPolicy visibilityPolicy,
        ITunnelLifecycleService tunnelLifecycleService,
        IDiscoveryBudgetPolicy budgetPolicy,
        TimeProvider timeProvider,
        ILogger<AppRefreshService> logger)
    {
        _portScanner = portScanner;
        _appDiscoveryService = appDiscoveryService;
        _portPrioritizer = portPrioritizer;
        _publishedPortHistoryService = publishedPortHistoryService;
        _appNormalizer = appNormalizer;
        _appDeduplicator = appDeduplicator;
        _visibilityPolicy = visibilityPolicy;
        _tunnelLifecycleService = tunnelLifecycleService;
        _budgetPolicy = budgetPolicy;
        _timeProvider = timeProvider;
        _logger = logger;
        // Probe due times follow the same clock as the refresh delay.
        _tracker = new AppRefreshStateTracker(timeProvider.GetUtcNow);
    }

    public event Action<IReadOnlyList<LocalApp>>? AppsUpdated;

    /// <summary>
    /// Calling this while a loop runs does nothing. The method returns at once and the loop runs on
    /// the thread pool; CancellationToken.None lets it always start and log its own stop.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_loop is null)
            {
                _stopSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var stopToken = _stopSource.Token;
                _loop = Task.Run(() => RunAsync(stopToken), CancellationToken.None);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the loop and waits for the running pass to end. A second call, or a call before
    /// StartAsync, returns without waiting, and StartAsync afterwards starts a new loop.
    /// </summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            loop = _loop;
            _stopSource?.Cancel();
            _loop = null;
        }

        if (loop is not null)
        {
            await loop.ConfigureAwait(false);
        }
    }

    public void Dispose() => _stopSource?.Cancel();

    private async Task RunAsync(CancellationToken stopToken)
    {
        _logger.LogInformation("App refresh started");
        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                await RefreshOnceAsync(stopToken).ConfigureAwait(false);
                // The delay follows each pass, so passes start two seconds after the previous one
                // ends, not on a fixed beat.
                await Task.Delay(RefreshInterval, _timeProvider, stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
                // Only a stop ends the loop. A cancellation from inside a pass without a stop is
                // logged as a failed pass.
                break;
            }
            catch (Exception ex)
            {
                // After a failure the loop still waits one interval, so a pass that keeps failing
                // does not spin.
                _logger.LogWarning(ex, "App refresh pass failed");
                try
                {
                    await Task.Delay(RefreshInterval, _timeProvider, stopToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.LogInformation("App refresh stopped");
    }

    private async Task RefreshOnceAsync(CancellationToken stopToken)
    {
        var ports = await _portScanner.ScanAsync(stopToken).ConfigureAwait(false);
        var publishedPorts = await _publishedPortHistoryService.GetPublishedPortsAsync(stopToken).ConfigureAwait(false);
        var liveApps = _tracker.CloneApps();
        var snapshot = _tracker.ApplyOpenPortSnapshot(ports, liveApps, _logger);
        var now = _timeProvider.GetUtcNow();
        // The prioritizer's order is kept. Newly opened ports are handed to ShouldProbe so they
        // can be probed in this same pass.
        var duePorts = _portPrioritizer
            .Prioritize(ports, publishedPorts)
            .Where(port => _tracker.ShouldProbe(port.Port, snapshot.NewlyOpenedPorts, now))
            .ToArray();

        foreach (var (port, probed, result) in await ProbePortsAsync(duePorts, stopToken).ConfigureAwait(false))
        {
            // An unprobed port leaves the tracker untouched, so it is still due on the next pass.
            if (!probed)
            {
                continue;
            }

            // The tracker dereferences the result, so a port without an app is rescheduled instead.
            if (result is null)
            {
                _tracker.ScheduleReprobe(port.Port, publishedPorts.Contains(port.Port));
            }
            else
            {
                _tracker.StoreDiscoveredApp(port, result, liveApps);
            }
        }

        var apps = _tracker.ToVisibleOrderedList(_appNormalizer, _appDeduplicator, _visibilityPolicy);
        // The first pass always publishes, even an empty list. After that an unchanged list raises
        // no event and triggers no reconcile.
        if (_lastApps is not null && _lastApps.SequenceEqual(apps, LocalAppComparer.Instance))
        {
            return;
        }

        _lastApps = apps;
        _logger.LogInformation("App list changed apps={Apps} openPorts={OpenPorts}", apps.Count, ports.Count);
        AppsUpdated?.Invoke(apps);
        try
        {
            await _tunnelLifecycleService.ReconcileAsync(apps).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Tunnel reconcile after app refresh failed");
            // The next pass reconciles again.
            _lastApps = null;
        }
    }

    /// <summary>
    /// Probes at most MaxConcurrentProbes ports at once. Ports not started or cut off when the pass
    /// budget ends come back with probed = false; a failing probe counts as no app.
    /// </summary>
    private async Task<(PortInfo Port, bool Probed, DiscoveredLocalApp? Result)[]> ProbePortsAsync(
        IReadOnlyList<PortInfo> ports,
        CancellationToken stopToken)
    {
        using var passBudget = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        // One budget covers both waiting for a slot and probing, for all ports of the pass
        // together.
        passBudget.CancelAfter(_budgetPolicy.GlobalScanTimeout);
        // A zero or negative limit still allows one probe at a time.
        using var slots = new SemaphoreSlim(Math.Max(1, _budgetPolicy.MaxConcurrentProbes));

        var results = await Task.WhenAll(ports.Select(async port =>
        {
            try
            {
                await slots.WaitAsync(passBudget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Returns before the try that releases the slot, because no slot was taken;
                // releasing here would raise the semaphore above its limit.
                return (port, false, (DiscoveredLocalApp?)null);
            }

            try
            {
                return (port, true, await _appDiscoveryService.DiscoverAsync(port, passBudget.Token).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // Both a spent budget and a stop end up here, and the port counts as not probed.
                return (port, false, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "App discovery failed port={Port}", port.Port);
                return (port, true, null);
            }
            finally
            {
                slots.Release();
            }
        })).ConfigureAwait(false);

        // On a stop the gathered results are thrown away, so a pass cut short stores nothing.
        stopToken.ThrowIfCancellationRequested();
        return results;
    }

    private sealed class LocalAppComparer : IEqualityComparer<LocalApp>
    {
        public static readonly LocalAppComparer Instance = new();

        public bool Equals(LocalApp? x, LocalApp? y) =>
            x is not null
            && y is not null
            && x.Name == y.Name
            && x.Port == y.Port
            && x.ShareUrl == y.ShareUrl
            && x.AllowInvalidOriginCertificate == y.AllowInvalidOriginCertificate
            && x.Fingerprint == y.Fingerprint;

        /// <summary>
        /// Hashes a subset of the fields Equals compares, so apps that compare equal always hash
        /// equal.
        /// </summary>
        public int GetHashCode(LocalApp obj) => HashCode.Combine(obj.Name, obj.Port);
    }
}
