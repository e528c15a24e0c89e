using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Counts wrong passwords per route and visitor. Reaching the route's MaxFailedAttempts locks that
/// visitor out for the lockout duration; other visitors are not affected. A lockout does not grow
/// with more attempts, and the count starts again after it ends.
/// </summary>
public sealed class ProxyPasswordAttemptLimiter : IProxyPasswordAttemptLimiter
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _lockoutDuration;
    private readonly object _gate = new();
    private readonly Dictionary<(int Port, string Visitor), AttemptState> _attempts = new();

    public ProxyPasswordAttemptLimiter(TimeProvider timeProvider, ITunnelPasswordAttemptPolicy attemptPolicy)
    {
        _timeProvider = timeProvider;
        _lockoutDuration = attemptPolicy.LockoutDuration;
    }

    public TunnelPasswordLockout GetLockout(TunnelProxyRouteState route, ProxyClientIdentity identity)
    {
        lock (_gate)
        {
            return GetCurrentLockout(Key(route, identity), _timeProvider.GetUtcNow());
        }
    }

    public TunnelPasswordLockout RecordFailedAttempt(TunnelProxyRouteState route, ProxyClientIdentity identity)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            var key = Key(route, identity);
            var lockout = GetCurrentLockout(key, now);
            if (lockout.IsLockedOut)
            {
                return lockout;
            }

            var state = _attempts.TryGetValue(key, out var existing) ? existing : new AttemptState();
            state.FailedAttempts++;
            if (state.FailedAttempts < route.PasswordProtection.MaxFailedAttempts)
            {
                _attempts[key] = state;
                return TunnelPasswordLockout.None;
            }

            state.FailedAttempts = 0;
            state.LockedUntilUtc = now + _lockoutDuration;
            _attempts[key] = state;
            return new TunnelPasswordLockout(true, _lockoutDuration);
        }
    }

    public void Reset(TunnelProxyRouteState route, ProxyClientIdentity identity)
    {
        lock (_gate)
        {
            _attempts.Remove(Key(route, identity));
        }
    }

    /// <summary>
    /// An ended lockout is dropped here, so the visitor starts again with no failed attempts.
    /// </summary>
    private TunnelPasswordLockout GetCurrentLockout((int, string) key, DateTimeOffset now)
    {
        if (!_attempts.TryGetValue(key, out var state) || state.LockedUntilUtc is not { } lockedUntilUtc)
        {
            return TunnelPasswordLockout.None;
        }

        if (lockedUntilUtc <= now)
        {
            _attempts.Remove(key);
            return TunnelPasswordLockout.None;
        }

        return new TunnelPasswordLockout(true, lockedUntilUtc - now);
    }

    private static (int, string) Key(TunnelProxyRouteState route, ProxyClientIdentity identity) =>
        (route.Port, identity.Hash);

    private sealed class AttemptState
    {
        public int FailedAttempts { get; set; }

        public DateTimeOffset? LockedUntilUtc { get; set; }
    }
}
