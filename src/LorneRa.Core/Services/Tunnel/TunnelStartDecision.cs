using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// What a start request must do, as decided by the operation store.
/// </summary>
internal abstract record TunnelStartDecision
{
    private TunnelStartDecision()
    {
    }

    /// <summary>
    /// The caller starts this operation's process.
    /// </summary>
    public sealed record StartNew(TunnelStartOperation Operation) : TunnelStartDecision;

    /// <summary>
    /// The same app already runs; its result is reused.
    /// </summary>
    public sealed record ExistingResult(TunnelResult Result) : TunnelStartDecision;

    /// <summary>
    /// The same app is starting; the caller waits for that start.
    /// </summary>
    public sealed record AwaitExisting(Task<TunnelResult> ResultTask) : TunnelStartDecision;

    /// <summary>
    /// The caller stops this running tunnel, then asks again.
    /// </summary>
    public sealed record StopExisting(TunnelRunningStopOperation Operation) : TunnelStartDecision;

    /// <summary>
    /// The caller waits for a stop already under way, then asks again.
    /// </summary>
    public sealed record WaitForStop(Task StopTask) : TunnelStartDecision;

    public sealed record Reject(string Message, TunnelStartRejectReason Reason) : TunnelStartDecision;
}
