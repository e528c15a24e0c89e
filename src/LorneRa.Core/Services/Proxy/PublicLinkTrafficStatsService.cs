/*
 * Keeps per-port traffic counters for public links: total requests, distinct visitors ever seen,
 * and visitors that count as active because of a recent request or an open connection.
 * RecordRequest and TrackOpenConnection create a port's state on first use and feed it.
 * GetSnapshot reads that state after pruning visitors whose last recent request fell outside the
 * active window. All state sits in one dictionary behind a single lock, and each mutating call
 * except the resets prunes before returning. RemoveRecentActivity undoes a request's recency using
 * the registration RecordRequest returned, and the lease from TrackOpenConnection gives back its
 * connection when disposed.
 */
using System;
using System.Collections.Generic;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

public sealed class PublicLinkTrafficStatsService : IPublicLinkTrafficStatsService
{
    /// <summary>
    /// A visitor whose last recent request is older than this stops counting as active, unless it
    /// still has an open connection.
    /// </summary>
    public static readonly TimeSpan DefaultActiveVisitorWindow = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _activeVisitorWindow;
    /// <summary>
    /// One lock guards every port state and its collections, including the calls that leases make
    /// back into this service.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, TrafficState> _statesByPort = new();

    public PublicLinkTrafficStatsService(TimeProvider timeProvider)
        : this(timeProvider, DefaultActiveVisitorWindow)
    {
    }

    public PublicLinkTrafficStatsService(TimeProvider timeProvider, TimeSpan activeVisitorWindow)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        // Zero or negative windows are rejected, so the prune cutoff always lies strictly before
        // the current time.
        if (activeVisitorWindow <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(activeVisitorWindow), activeVisitorWindow,
                "Active visitor window must be positive.");
        }

        _timeProvider = timeProvider;
        _activeVisitorWindow = activeVisitorWindow;
    }

    public PublicLinkTrafficRequestRegistration RecordRequest(
        int port,
        ProxyClientIdentity clientIdentity,
        PublicLinkTrafficRequestActivity activity = PublicLinkTrafficRequestActivity.Recent)
    {
        ArgumentNullException.ThrowIfNull(clientIdentity);
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            var state = GetOrCreateState(port, now);
            // Sequences are per port and start at 0. They let RemoveRecentActivity tell whether
            // the stored activity still belongs to this request.
            var sequence = state.NextSequence++;
            state.RequestCount++;
            state.VisitorKeys.Add(clientIdentity.Hash);

            // The earlier activity is captured before it is overwritten, so the registration can
            // restore it if this request's recency is later withdrawn.
            RecentActivity? previousActivity = state.VisitorRecentActivities.TryGetValue(
                clientIdentity.Hash,
                out var existingActivity)
                ? existingActivity
                : null;
            // Only Recent requests refresh the visitor's active timestamp. Other activities still
            // raise the request count and the distinct-visitor set.
            var countsAsActive = activity == PublicLinkTrafficRequestActivity.Recent;
            if (countsAsActive)
            {
                state.VisitorRecentActivities[clientIdentity.Hash] = new RecentActivity(now, sequence);
            }

            state.UpdatedAtUtc = now;
            PruneInactiveVisitors(state, now);
            return new PublicLinkTrafficRequestRegistration(
                port,
                clientIdentity.Hash,
                sequence,
                countsAsActive,
                previousActivity?.LastSeenUtc,
                previousActivity?.Sequence);
        }
    }

    public void RemoveRecentActivity(PublicLinkTrafficRequestRegistration request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!request.TracksRecentActivity)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            // A stale undo changes nothing: the port was reset, the entry was pruned, or a later
            // request replaced it. Example: request A gets sequence 3 and request B gets sequence
            // 4 for the same visitor; removing A finds sequence 4 and returns.
            if (!_statesByPort.TryGetValue(request.Port, out var state) ||
                !state.VisitorRecentActivities.TryGetValue(request.VisitorKey, out var activity) ||
                activity.Sequence != request.Sequence)
            {
                return;
            }

            // Restores the activity that was stored before this request. If that activity is
            // already outside the window, the prune below drops it.
            if (request.PreviousLastSeenUtc is { } previousLastSeenUtc &&
                request.PreviousSequence is { } previousSequence)
            {
                state.VisitorRecentActivities[request.VisitorKey] =
                    new RecentActivity(previousLastSeenUtc, previousSequence);
            }
            else
            {
                state.VisitorRecentActivities.Remove(request.VisitorKey);
            }

            state.UpdatedAtUtc = now;
            PruneInactiveVisitors(state, now);
        }
    }

    public PublicLinkTrafficSnapshot GetSnapshot(int port)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            if (!_statesByPort.TryGetValue(port, out var state))
            {
                // An unknown port reports zeros stamped with the current time and does not create
                // state.
                return new PublicLinkTrafficSnapshot(port, 0, 0, 0, now);
            }

            PruneInactiveVisitors(state, now);
            return new PublicLinkTrafficSnapshot(
                state.Port,
                state.RequestCount,
                state.VisitorKeys.Count,
                GetActiveVisitorCount(state),
                state.UpdatedAtUtc);
        }
    }

    public void Reset(int port)
    {
        lock (_gate)
        {
            _statesByPort.Remove(port);
        }
    }

    public void ResetAll()
    {
        lock (_gate)
        {
            _statesByPort.Clear();
        }
    }

    /// <summary>
    /// Callers must already hold _gate.
    /// </summary>
    private TrafficState GetOrCreateState(int port, DateTimeOffset now)
    {
        if (_statesByPort.TryGetValue(port, out var state))
        {
            return state;
        }

        state = new TrafficState(port, now);
        _statesByPort[port] = state;
        return state;
    }

    /// <summary>
    /// Counts the union of visitors with recent activity and visitors with open connections, each
    /// visitor once. Example: recent {a, b} and open {b, c} give 2 + 1 = 3.
    /// </summary>
    private int GetActiveVisitorCount(TrafficState state)
    {
        var count = state.VisitorRecentActivities.Count;

        foreach (var visitorKey in state.OpenConnectionCounts.Keys)
        {
            if (!state.VisitorRecentActivities.ContainsKey(visitorKey))
            {
                count++;
            }
        }

        return count;
    }

    private void PruneInactiveVisitors(TrafficState state, DateTimeOffset now)
    {
        // An activity exactly at the cutoff survives. With a one-minute window at 12:01:00, a
        // last-seen time of 12:00:00 is kept and 11:59:59 is pruned.
        var cutoff = now - _activeVisitorWindow;
        List<string>? expiredVisitorKeys = null;
        foreach (var (visitorKey, activity) in state.VisitorRecentActivities)
        {
            if (activity.LastSeenUtc >= cutoff)
            {
                continue;
            }

            // Keys are collected first because the dictionary cannot be modified while it is being
            // enumerated. The list is allocated only when something has expired.
            expiredVisitorKeys ??= new List<string>();
            expiredVisitorKeys.Add(visitorKey);
        }

        if (expiredVisitorKeys is null)
        {
            return;
        }

        foreach (var visitorKey in expiredVisitorKeys)
        {
            state.VisitorRecentActivities.Remove(visitorKey);
        }
    }

    /// <summary>
    /// The lease holds a state object, so the ownership check ignores leases whose port was reset,
    /// including a port recreated after the reset. Dropping the last connection removes the key, so
    /// the visitor stops counting as active through connections.
    /// </summary>
    private void CloseOpenConnection(TrafficState state, string visitorKey)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            if (!_statesByPort.TryGetValue(state.Port, out var ownerState) ||
                !ReferenceEquals(ownerState, state) ||
                !state.OpenConnectionCounts.TryGetValue(visitorKey, out var count))
            {
                return;
            }

            if (count <= 1)
            {
                state.OpenConnectionCounts.Remove(visitorKey);
            }
            else
            {
                state.OpenConnectionCounts[visitorKey] = count - 1;
            }

            state.UpdatedAtUtc = now;
            PruneInactiveVisitors(state, now);
        }
    }

    public IDisposable TrackOpenConnection(int port, ProxyClientIdentity clientIdentity)
    {
        ArgumentNullException.ThrowIfNull(clientIdentity);
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            var state = GetOrCreateState(port, now);
            state.VisitorKeys.Add(clientIdentity.Hash);
            // A missing key leaves count at 0, so the first connection stores 1.
            state.OpenConnectionCounts.TryGetValue(clientIdentity.Hash, out var count);
            state.OpenConnectionCounts[clientIdentity.Hash] = count + 1;
            state.UpdatedAtUtc = now;
            PruneInactiveVisitors(state, now);
            // The lease is the only way to decrement this count, so each lease must be disposed
            // exactly once when its connection ends.
            return new OpenConnectionLease(this, state, clientIdentity.Hash);
        }
    }

    private sealed class OpenConnectionLease : IDisposable
    {
        private readonly PublicLinkTrafficStatsService _owner;
        private readonly TrafficState _state;
        private readonly string _visitorKey;
        private int _disposed;

        public OpenConnectionLease(PublicLinkTrafficStatsService owner, TrafficState state, string visitorKey)
        {
            _owner = owner;
            _state = state;
            _visitorKey = visitorKey;
        }

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls decrement the count only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.CloseOpenConnection(_state, _visitorKey);
            }
        }
    }

    private sealed class TrafficState
    {
        public TrafficState(int port, DateTimeOffset createdAtUtc)
        {
            Port = port;
            UpdatedAtUtc = createdAtUtc;
        }

        public int Port { get; }
        public long RequestCount { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public long NextSequence { get; set; }
        /// <summary>
        /// Entries are added here and never removed except by Reset or ResetAll, so this set counts
        /// every distinct visitor seen since then.
        /// </summary>
        public HashSet<string> VisitorKeys { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds each visitor's latest recent request time and the sequence of that request. An
        /// entry stays until it is pruned, withdrawn or replaced.
        /// </summary>
        public Dictionary<string, RecentActivity> VisitorRecentActivities { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Number of open connections per visitor. A visitor appears here only while its count is
        /// at least 1.
        /// </summary>
        public Dictionary<string, int> OpenConnectionCounts { get; } = new(StringComparer.Ordinal);
    }

    private readonly record struct RecentActivity(DateTimeOffset LastSeenUtc, long Sequence);
}
