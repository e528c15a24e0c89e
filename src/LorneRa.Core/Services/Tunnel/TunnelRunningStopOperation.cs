namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// The stop of a running tunnel; Completion finishes when its process has been stopped.
/// </summary>
internal sealed class TunnelRunningStopOperation
{
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TunnelRunningStopOperation(TunnelRunningOperation running)
    {
        Running = running;
        TaskFaultObserver.Observe(_completion.Task);
    }

    public TunnelRunningOperation Running { get; }

    public int Port => Running.Port;

    public Task Completion => _completion.Task;

    public void Complete(Exception? exception)
    {
        if (exception is null)
        {
            _completion.TrySetResult();
        }
        else
        {
            _completion.TrySetException(exception);
        }
    }
}
