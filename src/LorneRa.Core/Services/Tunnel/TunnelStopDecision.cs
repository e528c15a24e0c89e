namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// What a stop request must do, as decided by the operation store.
/// </summary>
internal abstract record TunnelStopDecision
{
    private TunnelStopDecision()
    {
    }

    public sealed record NothingToStop : TunnelStopDecision;

    /// <summary>
    /// The caller stops this running tunnel.
    /// </summary>
    public sealed record StopRunning(TunnelRunningStopOperation Operation) : TunnelStopDecision;

    /// <summary>
    /// A stop is already under way; the caller waits for it.
    /// </summary>
    public sealed record WaitForStop(Task StopTask) : TunnelStopDecision;
}
