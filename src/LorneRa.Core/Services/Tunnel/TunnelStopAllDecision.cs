namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// RunningStops are stops the caller must carry out; PendingStops are stops already under way that
/// it only waits for. AlreadyStopping means another stop-all runs and nothing is to be done.
/// </summary>
internal sealed record TunnelStopAllDecision(
    bool AlreadyStopping,
    IReadOnlyList<TunnelRunningStopOperation> RunningStops,
    IReadOnlyList<Task> PendingStops);
