using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// A tunnel whose process is being started. StartTask gives the result to every caller waiting on
/// this start; StopTask completes when a stop asked for during the start has finished.
/// </summary>
internal sealed class TunnelStartOperation : TunnelOperation
{
    private readonly TaskCompletionSource<TunnelResult> _start = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _stopRequested;

    public TunnelStartOperation(TunnelRequest request, ITunnelProcess process)
        : base(request.Port)
    {
        Request = request;
        Process = process;
        // Nobody may await these tasks, so their faults are marked observed.
        TaskFaultObserver.Observe(_start.Task);
        TaskFaultObserver.Observe(_stop.Task);
    }

    public TunnelRequest Request { get; }

    public ITunnelProcess Process { get; }

    public Task<TunnelResult> StartTask => _start.Task;

    public Task StopTask => _stop.Task;

    public bool StopRequested => _stopRequested;

    public void RequestStop() => _stopRequested = true;

    public void CompleteStart(TunnelResult result) => _start.TrySetResult(result);

    /// <summary>
    /// The start was stopped before it finished; its waiters see a cancellation.
    /// </summary>
    public void CompleteStoppedStart() => _start.TrySetCanceled();

    public void CompleteFailedStart(Exception exception) => _start.TrySetException(exception);

    public void CompleteStop(Exception? exception)
    {
        if (exception is null)
        {
            _stop.TrySetResult();
        }
        else
        {
            _stop.TrySetException(exception);
        }
    }
}
