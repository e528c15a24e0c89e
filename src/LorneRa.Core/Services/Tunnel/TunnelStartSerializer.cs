/*
 * Allows only one tunnel start at a time: EnterAsync waits for a single-slot semaphore and returns
 * a lease whose disposal frees the slot.
 */
using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

public sealed class TunnelStartSerializer : ITunnelStartSerializer
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IDisposable> EnterAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        return new Lease(_gate);
    }

    private sealed class Lease : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        private int _disposed;

        public Lease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Releases only on the first Dispose, so disposing a lease twice cannot free the slot
            // for a second waiter.
            if (Interlocked.Exchange(
                ref _disposed,
                1) == 0)
            {
                _gate.Release();
            }
        }
    }
}
