/*
 * Tracks a cooldown after rate limits from Cloudflare and reports whether one is still running,
 * storing the state through an injected store. Every public call on the rate-limit service takes a
 * one-slot semaphore, so each load, decide and save step runs without overlapping another in the
 * same instance. Each new rate limit raises a consecutive count and picks a longer cooldown. A
 * call made while a cooldown is still running leaves it unchanged. The password session policy
 * gives fixed bounds in minutes and passes duration checks to TunnelPasswordSessionLimits.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

public sealed class TunnelPasswordSessionPolicy
    : ITunnelPasswordSessionPolicy
{
    /// <summary>
    /// These minute values are fixed here, while the duration checks below go to
    /// TunnelPasswordSessionLimits, so changing one side does not change the other.
    /// </summary>
    public int MinimumSessionMinutes => 5;

    public int MaximumSessionMinutes => 1440;

    public int DefaultSessionMinutes => 30;

    public TimeSpan DefaultDuration =>
        TunnelPasswordSessionLimits.DefaultDuration;

    public IReadOnlyList<TimeSpan> AllowedDurations =>
        TunnelPasswordSessionLimits.AllowedDurations;

    public bool IsValidSessionDuration(TimeSpan value)
    {
        return TunnelPasswordSessionLimits.IsValidSessionDuration(value);
    }

    public void ValidateSessionDuration(TimeSpan value)
    {
        TunnelPasswordSessionLimits.ThrowIfInvalidSessionDuration(value);
    }
}

public sealed class TunnelRateLimitService
    : ITunnelRateLimitService
{
    /// <summary>
    /// The cooldown rises with the consecutive count: 1 hour, then 3 hours, then a 6-hour cap for
    /// every later one.
    /// </summary>
    private static readonly TimeSpan FirstCooldown =
        TimeSpan.FromHours(1);

    private static readonly TimeSpan SecondCooldown =
        TimeSpan.FromHours(3);

    private static readonly TimeSpan MaxCooldown =
        TimeSpan.FromHours(6);

    private readonly ITunnelRateLimitStore _store;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// A one-slot gate that holds each operation's load and save together; it works within this
    /// instance only.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TunnelRateLimitService(
        ITunnelRateLimitStore store,
        TimeProvider timeProvider)
    {
        _store = store;
        _timeProvider = timeProvider;
    }

    public async Task<TunnelRateLimitStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var state = await _store
                .LoadAsync(cancellationToken)
                .ConfigureAwait(false);

            return CreateStatus(
                state,
                GetUtcNow());
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TunnelRateLimitStatus>
        RecordCloudflareRateLimitAsync(
            CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var now = GetUtcNow();
            // Normalize accepts a null load and clamps a negative count, so a missing or damaged
            // state counts as zero.
            var current = Normalize(
                await _store
                    .LoadAsync(cancellationToken)
                    .ConfigureAwait(false));

            var currentStatus = CreateStatus(current, now);
            // A rate limit reported while a cooldown is running returns the current status without
            // extending it or raising the count.
            if (currentStatus.IsActive)
                return currentStatus;

            // With a stored count of 0 this becomes 1 and gives a 1-hour cooldown; a stored count
            // of 2 becomes 3 and gives 6 hours. The count carries over after a cooldown ends.
            var consecutiveCount = Math.Max(
                0,
                current.ConsecutiveRateLimitCount) + 1;

            var cooldown = GetCooldown(
                consecutiveCount);

            var next = new TunnelRateLimitState
            {
                Version = 1,
                CloudflareRateLimitUntilUtc = now.Add(cooldown),
                LastRateLimitDetectedAtUtc = now,
                ConsecutiveRateLimitCount = consecutiveCount
            };

            await _store.SaveAsync(
                    next,
                    cancellationToken)
                .ConfigureAwait(false);

            return CreateStatus(next, now);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Only this call replaces the stored state, which is how the consecutive count is
            // reset.
            await _store.SaveAsync(
                    new TunnelRateLimitState(),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private DateTimeOffset GetUtcNow()
    {
        // Converting to offset zero keeps the comparisons and stored times in UTC.
        return _timeProvider
            .GetUtcNow()
            .ToUniversalTime();
    }

    private static TunnelRateLimitStatus CreateStatus(
        TunnelRateLimitState state,
        DateTimeOffset now)
    {
        var normalizedState = Normalize(state);

        // A missing end time, or one at or before now, counts as inactive, so the cooldown ends
        // exactly at its end time.
        if (
            normalizedState.CloudflareRateLimitUntilUtc is not
                DateTimeOffset retryAfterUtc ||
            retryAfterUtc <= now)
        {
            return TunnelRateLimitStatus.Inactive(
                normalizedState.ConsecutiveRateLimitCount);
        }

        return new TunnelRateLimitStatus
        {
            IsActive = true,
            RetryAfterUtc = retryAfterUtc,
            Remaining = retryAfterUtc - now,
            ConsecutiveRateLimitCount =
                normalizedState.ConsecutiveRateLimitCount
        };
    }

    private static TunnelRateLimitState Normalize(
        TunnelRateLimitState? state)
    {
        // Builds a new copy with Version 1 and times converted to UTC, so status checks never read
        // the stored object directly.
        return new TunnelRateLimitState
        {
            Version = 1,
            CloudflareRateLimitUntilUtc =
                state?.CloudflareRateLimitUntilUtc is DateTimeOffset until
                    ? until.ToUniversalTime()
                    : null,
            LastRateLimitDetectedAtUtc =
                state?.LastRateLimitDetectedAtUtc is DateTimeOffset last
                    ? last.ToUniversalTime()
                    : null,
            ConsecutiveRateLimitCount =
                Math.Max(
                    0,
                    state?.ConsecutiveRateLimitCount ?? 0)
        };
    }

    private static TimeSpan GetCooldown(
        int consecutiveRateLimitCount)
    {
        return consecutiveRateLimitCount switch
        {
            <= 1 => FirstCooldown,
            2 => SecondCooldown,
            _ => MaxCooldown
        };
    }
}
