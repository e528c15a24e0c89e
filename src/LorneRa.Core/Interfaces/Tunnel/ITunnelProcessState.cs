/*
 * Reports whether the tunnel process is running.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelProcessState
{
    bool IsRunning { get; }
}
