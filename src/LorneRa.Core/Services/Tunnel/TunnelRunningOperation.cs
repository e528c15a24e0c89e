using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// A started tunnel. It stays warm while its link is stopped (IsShareActive false), and
/// LastUseOrder tells which warm tunnel was used least recently. The store changes it only under its
/// lock.
/// </summary>
internal sealed class TunnelRunningOperation : TunnelOperation
{
    public TunnelRunningOperation(int port, TunnelRequest request, ITunnelProcess process, TunnelResult result, long useOrder)
        : base(port)
    {
        Request = request;
        Process = process;
        Result = result;
        LastUseOrder = useOrder;
        IsShareActive = true;
    }

    public TunnelRequest Request { get; }

    public ITunnelProcess Process { get; }

    public TunnelResult Result { get; }

    public bool IsShareActive { get; private set; }

    public long LastUseOrder { get; private set; }

    public void Activate(long useOrder)
    {
        IsShareActive = true;
        LastUseOrder = useOrder;
    }

    public void Deactivate(long useOrder)
    {
        IsShareActive = false;
        LastUseOrder = useOrder;
    }
}
