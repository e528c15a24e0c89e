/*
 * Turns an expiration policy into a one-shot timer that runs a caller's expiry callback, and hands
 * back a lease that can call it off. The policy service supplies the delay; a policy with no
 * expiry yields no lease and no timer. The lease's integer state arbitrates between the timer
 * firing and the lease being disposed: whichever claims it first decides whether the callback
 * runs, and the Expired task then completes, cancels or faults to match.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Schedules cancellable expiration callbacks using <see cref="TimeProvider"/>.
/// </summary>
public sealed class PublicLinkExpirationScheduler(
    IPublicLinkExpirationPolicyService policyService,
    TimeProvider timeProvider,
    ILogger<PublicLinkExpirationScheduler> logger)
    : IPublicLinkExpirationScheduler
{
    private readonly IPublicLinkExpirationPolicyService _policyService = policyService;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly ILogger<PublicLinkExpirationScheduler> _logger = logger;

    public PublicLinkExpirationScheduler(
        IPublicLinkExpirationPolicyService policyService,
        TimeProvider timeProvider)
        : this(policyService, timeProvider, NullLogger<PublicLinkExpirationScheduler>.Instance)
    {
    }

    /// <inheritdoc />
    public IPublicLinkExpirationLease? Schedule(
        PublicLinkExpirationPolicy policy,
        Func<CancellationToken, Task> expireAsync)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(expireAsync);

        var schedule = _policyService.CreateSchedule(policy);
        if (schedule is null)
        {
            return null;
        }

        var lease = new PublicLinkExpirationLease(schedule.ExpiresAtUtc);
        // An infinite period makes the timer fire once; the task is discarded, and ExpireAsync
        // catches the callback's failures itself.
        var timer = _timeProvider.CreateTimer(
            _ => _ = ExpireAsync(lease, expireAsync),
            null,
            schedule.Delay,
            Timeout.InfiniteTimeSpan);
        lease.SetTimer(timer);
        return lease;
    }

    private async Task ExpireAsync(
        PublicLinkExpirationLease lease,
        Func<CancellationToken, Task> expireAsync)
    {
        // Fails if Dispose got there first, in which case the callback never runs.
        if (!lease.TryBeginExpiration())
        {
            return;
        }

        try
        {
            await expireAsync(lease.CancellationToken).ConfigureAwait(false);
            lease.Complete();
        }
        catch (OperationCanceledException) when (lease.IsCancellationRequested)
        {
            lease.Cancel();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Public link expiration callback failed");
            lease.Fail(exception);
        }
        finally
        {
            // The timer is released whatever the outcome.
            lease.DisposeTimer();
        }
    }

    private sealed class PublicLinkExpirationLease : IPublicLinkExpirationLease
    {
        private readonly CancellationTokenSource _cancellation;
        private readonly TaskCompletionSource _expired;
        private ITimer? _timer;
        /// <summary>
        /// 0 waiting, 1 callback running, 2 cancelled by Dispose or the callback, 3 finished or
        /// failed.
        /// </summary>
        private int _state;
        /// <summary>
        /// Guards the source against double disposal, since both Dispose and the end of the
        /// callback can release it.
        /// </summary>
        private int _cancellationDisposed;

        public PublicLinkExpirationLease(DateTimeOffset expiresAtUtc)
        {
            _cancellation = new CancellationTokenSource();
            // Runs continuations asynchronously, so code awaiting Expired does not run inline on
            // the timer or callback thread.
            _expired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            ExpiresAtUtc = expiresAtUtc;
        }

        public DateTimeOffset ExpiresAtUtc { get; }

        public Task Expired => _expired.Task;

        internal CancellationToken CancellationToken => _cancellation.Token;

        internal bool IsCancellationRequested => _cancellation.IsCancellationRequested;

        internal void SetTimer(ITimer timer)
        {
            _timer = timer;
        }

        internal bool TryBeginExpiration()
        {
            return Interlocked.CompareExchange(ref _state, 1, 0) == 0;
        }

        internal void Complete()
        {
            Interlocked.Exchange(ref _state, 3);
            _expired.TrySetResult();
            DisposeCancellation();
        }

        internal void Cancel()
        {
            Interlocked.Exchange(ref _state, 2);
            _expired.TrySetCanceled(_cancellation.Token);
            DisposeCancellation();
        }

        internal void Fail(Exception exception)
        {
            Interlocked.Exchange(ref _state, 3);
            _expired.TrySetException(exception);
            DisposeCancellation();
        }

        internal void DisposeTimer()
        {
            var timer = Interlocked.Exchange(ref _timer, null);
            timer?.Dispose();
        }

        public void Dispose()
        {
            var previousState = Interlocked.Exchange(ref _state, 2);
            // Disposing while waiting or running signals the token; a callback that already ended
            // is left alone.
            if (previousState is 0 or 1)
            {
                try
                {
                    _cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // The running callback ended between the exchange above and this call and
                    // released the source; there is nothing left to cancel.
                }
            }

            // Only a lease whose callback never started completes Expired here; a running one
            // completes it itself in ExpireAsync.
            if (previousState == 0)
            {
                _expired.TrySetCanceled(_cancellation.Token);
            }

            DisposeTimer();
            // While the callback runs it still uses the source, so disposing it is left to
            // Complete, Cancel or Fail.
            if (previousState != 1)
            {
                DisposeCancellation();
            }
        }

        private void DisposeCancellation()
        {
            if (Interlocked.Exchange(ref _cancellationDisposed, 1) == 0)
            {
                _cancellation.Dispose();
            }
        }
    }
}
