namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Holds a port while it stops. Source is the start or running-stop operation doing the stop, so
/// only that operation may clear the port.
/// </summary>
internal sealed class TunnelStoppingOperation : TunnelOperation
{
    public TunnelStoppingOperation(int port, object source, Task completion)
        : base(port)
    {
        Source = source;
        Completion = completion;
    }

    public object Source { get; }

    public Task Completion { get; }
}
