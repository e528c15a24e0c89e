using LorneRa.App.Interfaces.AppLinks;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Lets one link start run at a time. IsStartInProgress counts the holder and every waiter, so it
/// turns true when the first caller enters and false only when the last one leaves; StateChanged
/// is raised on exactly those two turns.
/// </summary>
public sealed class AppLinkStartGate : IAppLinkStartGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private int _entryCount;

    public event EventHandler? StateChanged;

    public bool IsStartInProgress => Volatile.Read(ref _entryCount) > 0;

    public async Task<IDisposable> EnterAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Increment(ref _entryCount) == 1)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        try
        {
            await _semaphore.WaitAsync(cancellationToken);
        }
        catch
        {
            // A cancelled wait never held the semaphore, so only the count is given back.
            Leave();
            throw;
        }

        return new Entry(this);
    }

    private void Leave()
    {
        if (Interlocked.Decrement(ref _entryCount) == 0)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class Entry : IDisposable
    {
        private AppLinkStartGate? _gate;

        public Entry(AppLinkStartGate gate)
        {
            _gate = gate;
        }

        /// <summary>
        /// Only the first call releases, so disposing twice never lets a second start in.
        /// </summary>
        public void Dispose()
        {
            var gate = Interlocked.Exchange(ref _gate, null);
            if (gate is null)
            {
                return;
            }

            gate._semaphore.Release();
            gate.Leave();
        }
    }
}
