/*
 * Records tunnel start and stop operations as Begin calls that return decisions and Complete calls
 * that take an operation and its outcome; it also deactivates ports and lists the active tunnels.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

internal interface ITunnelOperationStore
{
    /// <summary>
    /// Takes a process factory rather than a process.
    /// </summary>
    TunnelStartDecision BeginStart(
        TunnelRequest request,
        Func<ITunnelProcess> processFactory);

    TunnelStopDecision BeginStop(int port);
    TunnelStopAllDecision BeginStopAll();

    bool Deactivate(int port);

    bool CompleteStart(
        TunnelStartOperation operation,
        TunnelResult result);

    /// <summary>
    /// Takes both the start exception and the stop exception, and either may be null.
    /// </summary>
    void CompleteStartingStop(
        TunnelStartOperation operation,
        Exception? startException,
        Exception? stopException);

    void CompleteRunningStop(
        TunnelRunningStopOperation operation,
        Exception? stopException);

    void CompleteStopAll();
    IReadOnlyList<ActiveTunnel> GetActiveTunnels();
}

/// <summary>
/// Reasons a start can be refused: unknown, a stop-all in progress, or the slot limit exceeded.
/// </summary>
internal enum TunnelStartRejectReason
{
    Unknown,
    StoppingAll,
    SlotLimitExceeded
}
