/*
 * Keeps per-port state for local app discovery between refresh cycles: discovered apps, their
 * probe results and process metadata, when each port is next due for a probe, retry and
 * missed-snapshot counters, and a signature of each open port's owning process. A cycle starts
 * with ApplyOpenPortSnapshot, which drops apps whose port owner changed or whose port stayed
 * closed long enough. ShouldProbe then decides for each port, StoreDiscoveredApp or
 * ScheduleReprobe records the outcome, and ToVisibleOrderedList produces the filtered result.
 * Callers pass a liveApps dictionary that the mutating methods update alongside the internal app
 * map, and times come from the injected clock.
 */
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Refresh;

internal sealed class AppRefreshStateTracker
{
    /// <summary>
    /// After a successful probe, the port is not probed again until this interval has passed.
    /// </summary>
    private static readonly TimeSpan SuccessfulProbeRefreshInterval =
        TimeSpan.FromSeconds(15);
    /// <summary>
    /// Number of consecutive snapshots in which a known app's port must be absent before the app is
    /// dropped.
    /// </summary>
    private const int MissingPortSnapshotLimit = 2;
    private readonly Dictionary<int, LocalApp> _apps;
    private readonly Dictionary<int, HttpProbeResult> _probes;
    private readonly Dictionary<int, ProcessMetadata?> _processes;
    private readonly HashSet<int> _openPorts;
    /// <summary>
    /// Owner signature for each port from the previous snapshot, compared against the next snapshot
    /// to detect a different process taking over a port.
    /// </summary>
    private readonly Dictionary<int, string> _openPortSignatures;
    private readonly Dictionary<int, DateTimeOffset> _nextProbeAt;
    private readonly Dictionary<int, int> _reprobeCounts;
    private readonly Dictionary<int, int> _missingPortSnapshotCounts;
    private readonly Func<DateTimeOffset> _now;

    public AppRefreshStateTracker(
        Func<DateTimeOffset> now)
    {
        _now = now;
        _apps = [];
        _probes = [];
        _processes = [];
        _openPorts = [];
        _openPortSignatures = [];
        _nextProbeAt = [];
        _reprobeCounts = [];
        _missingPortSnapshotCounts = [];
    }

    public IReadOnlyDictionary<int, LocalApp> Apps => _apps;
    public int KnownAppCount => _apps.Count;

    public Dictionary<int, LocalApp> CloneApps() => new(_apps);

    public OpenPortRefreshResult ApplyOpenPortSnapshot(
        IReadOnlyList<PortInfo> currentPorts,
        Dictionary<int, LocalApp> liveApps,
        ILogger? logger)
    {
        var currentPortSet = currentPorts
            .Select(port => port.Port)
            .ToHashSet();
        // Must run before ReplaceOpenPortSnapshot, because it compares against the previous
        // snapshot's signatures. Ports whose owner changed join the newly opened set, so they are
        // probed again at once.
        var changedOwnerPorts = RemoveChangedPortOwners(
            currentPorts,
            liveApps,
            logger);
        // Computed against _openPorts before it is replaced, so it holds the ports that were
        // absent from the previous snapshot.
        var newlyOpenedPorts = currentPortSet
            .Except(_openPorts)
            .Concat(changedOwnerPorts)
            .ToHashSet();

        var removedApp = RemoveClosedPorts(currentPortSet, liveApps);
        ReplaceOpenPortSnapshot(currentPorts);

        return new OpenPortRefreshResult(
            newlyOpenedPorts, removedApp);
    }

    public bool ShouldProbe(
        int port,
        IReadOnlySet<int> newlyOpenedPorts,
        DateTimeOffset currentTime)
    {
        // A known app is reprobed only once its due time has passed; if no due time is recorded,
        // it is not reprobed.
        if (_apps.ContainsKey(port))
        {
            return _nextProbeAt.GetValueOrDefault(
                       port, DateTimeOffset.MaxValue)
                <= currentTime;
        }

        if (newlyOpenedPorts.Contains(port))
        {
            return true;
        }

        // Unknown ports that were already open are probed if they were never scheduled or if their
        // retry time has come.
        return !_nextProbeAt.ContainsKey(port) ||
               _nextProbeAt.GetValueOrDefault(
                   port,
                   DateTimeOffset.MaxValue)
               <= currentTime;
    }

    public void StoreDiscoveredApp(
        PortInfo probePort,
        DiscoveredLocalApp? result,
        Dictionary<int, LocalApp> liveApps)
    {
        var requestedPort = probePort.Port;
        // The result must not be null here. The app may report a port other than the one probed:
        // for example, probing 3000 may yield an app on 3001. In that case anything stored under
        // 3000 is cleared and both ports get the success delay, so neither is reprobed for 15
        // seconds.
        var appPort = result!.App.Port;

        MarkProbeSucceeded(requestedPort);
        if (appPort != requestedPort)
        {
            ClearStoredAppState(
                requestedPort,
                liveApps);
            MarkProbeSucceeded(appPort);
        }

        _apps[appPort] = result.App;
        _probes[appPort] = result.Probe;
        _processes[appPort] = result.Process;
        liveApps[appPort] = result.App;
    }

    public void ScheduleReprobe(
        int port,
        bool isPublishedPreferredPort)
    {
        // Each consecutive miss raises the count, so the delay grows until a success resets it
        // through MarkProbeSucceeded.
        var missedAttempts = _reprobeCounts.TryGetValue(
            port,
            out var count)
            ? count + 1
            : 1;
        _reprobeCounts[port] = missedAttempts;
        _nextProbeAt[port] =
            _now() + GetRetryDelay(
                missedAttempts,
                isPublishedPreferredPort);
    }

    public IReadOnlyList<LocalApp>
        ToVisibleOrderedList(
            ILocalAppNormalizer appNormalizer,
            IDiscoveredAppDeduplicator
                appDeduplicator,
            IDiscoveredAppVisibilityPolicy
                visibilityPolicy)
    {
        // Ports without a stored probe get an empty HttpProbeResult, so the visibility policy
        // always receives a complete context; the caller receives the normalizer's output.
        var visibleResults = _apps.Values
            .Select(CreateVisibilityContext)
            .Where(visibilityPolicy.IsVisible)
            .Select(
                context =>
                    (context.App, context.Probe))
            .ToArray();

        return appNormalizer.Normalize(
            appDeduplicator.Deduplicate(
                visibleResults));
    }

    private bool RemoveClosedPorts(
        HashSet<int> currentPorts,
        Dictionary<int, LocalApp> liveApps)
    {
        var removedApp = false;
        // Any port present now has its miss count reset, so only consecutive absences count toward
        // removal.
        foreach (var port in currentPorts)
        {
            _missingPortSnapshotCounts.Remove(port);
        }

        var closedPorts = _apps.Keys
            .Where(port => !currentPorts.Contains(port))
            .ToArray();
        foreach (var port in closedPorts)
        {
            // With a limit of 2, an app whose port is missing in one snapshot survives; if the
            // port is still missing in the next snapshot, the app is removed along with its probe
            // state and live entry.
            if (!ShouldRemoveMissingPort(port))
            {
                continue;
            }

            _missingPortSnapshotCounts.Remove(port);
            _apps.Remove(port);
            ClearProbeState(port);
            liveApps.Remove(port);
            removedApp = true;
        }

        return removedApp;
    }

    private void ReplaceOpenPortSnapshot(
        IReadOnlyList<PortInfo> currentPorts)
    {
        _openPorts.Clear();
        _openPortSignatures.Clear();
        foreach (var port in currentPorts)
        {
            _openPorts.Add(port.Port);
            _openPortSignatures[port.Port] =
                GetPortSignature(port);
        }
    }

    private HashSet<int> RemoveChangedPortOwners(
        IReadOnlyList<PortInfo> currentPorts,
        Dictionary<int, LocalApp> liveApps,
        ILogger? logger)
    {
        var changedPorts = new HashSet<int>();
        foreach (var port in currentPorts)
        {
            var currentSignature = GetPortSignature(port);
            // Ports not in the previous snapshot are skipped here and handled as newly opened;
            // only a differing signature for a port seen before counts as an owner change.
            if (!_openPortSignatures.TryGetValue(
                    port.Port,
                    out var storedSignature) ||
                string.Equals(
                    storedSignature,
                    currentSignature,
                    StringComparison.Ordinal))
            {
                continue;
            }

            changedPorts.Add(port.Port);
            logger?.LogDebug(
                "Open port owner changed port={Port}",
                port.Port);

            _apps.Remove(port.Port);
            liveApps.Remove(port.Port);
            ClearProbeState(port.Port);
        }

        return changedPorts;
    }

    private void ClearStoredAppState(
        int port,
        Dictionary<int, LocalApp> liveApps)
    {
        // Unlike ClearProbeState, this keeps the due time and retry counters; the caller resets
        // those through MarkProbeSucceeded.
        _apps.Remove(port);
        _probes.Remove(port);
        _processes.Remove(port);
        liveApps.Remove(port);
    }

    /// <summary>
    /// Delays are 1, 2 and 5 seconds for the first three misses. From the fourth miss on, a
    /// published preferred port stays at 5 seconds, while other ports wait 15 seconds on the fourth
    /// miss and 30 seconds after that.
    /// </summary>
    private static TimeSpan GetRetryDelay(
        int missedAttempts,
        bool isPublishedPreferredPort) =>
        missedAttempts switch
        {
            1 => TimeSpan.FromSeconds(1),
            2 => TimeSpan.FromSeconds(2),
            3 => TimeSpan.FromSeconds(5),
            _ when isPublishedPreferredPort =>
                TimeSpan.FromSeconds(5),
            4 => TimeSpan.FromSeconds(15),
            _ => TimeSpan.FromSeconds(30)
        };

    private bool ShouldRemoveMissingPort(int port)
    {
        var missedSnapshots =
            _missingPortSnapshotCounts.TryGetValue(
                port,
                out var count)
                ? count + 1
                : 1;
        _missingPortSnapshotCounts[port] =
            missedSnapshots;

        return missedSnapshots >=
               MissingPortSnapshotLimit;
    }

    private void MarkProbeSucceeded(int port)
    {
        _nextProbeAt[port] =
            _now() + SuccessfulProbeRefreshInterval;
        // A success clears the retry and missed-snapshot counters, so a later failure starts again
        // at the shortest delay.
        _reprobeCounts.Remove(port);
        _missingPortSnapshotCounts.Remove(port);
    }

    private void ClearProbeState(int port)
    {
        // Removes the schedule and probe data but not the app itself, which callers remove
        // separately.
        _nextProbeAt.Remove(port);
        _reprobeCounts.Remove(port);
        _probes.Remove(port);
        _processes.Remove(port);
    }

    private static string GetPortSignature(
        PortInfo port)
    {
        // Ports that are not ListeningPortInfo or that have no process all share the signature
        // "pid=0", so switching between them is not seen as an owner change.
        var process = (port as ListeningPortInfo)
            ?.Process;
        return process is null
            ? "pid=0"
            : $"{process.ProcessId}|{process.ProcessName}|{process.UserName}|{process.IsServiceProcess}|{process.IsSystemAccount}|{process.IsUserInteractiveProcess}";
    }

    private DiscoveredAppVisibilityContext CreateVisibilityContext(
        LocalApp app) =>
        new(
            app,
            _probes.TryGetValue(
                app.Port,
                out var probe)
                ? probe
                : new HttpProbeResult(),
            _processes.GetValueOrDefault(app.Port));
}
