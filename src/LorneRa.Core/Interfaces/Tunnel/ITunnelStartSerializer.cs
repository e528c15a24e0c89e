/*
 * Entry point for tunnel starts: EnterAsync waits, can be cancelled, and returns a handle to
 * dispose on leaving.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelStartSerializer
{
    Task<IDisposable> EnterAsync(
        CancellationToken cancellationToken = default);
}
