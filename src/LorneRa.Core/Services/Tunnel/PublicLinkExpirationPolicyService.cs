using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Evaluates public link expiration policies.
/// </summary>
public sealed class PublicLinkExpirationPolicyService(TimeProvider timeProvider) : IPublicLinkExpirationPolicyService
{
    private readonly TimeProvider _timeProvider = timeProvider;

    /// <inheritdoc />
    public PublicLinkExpirationSchedule? CreateSchedule(PublicLinkExpirationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // Reads the time once so the start of the schedule and its expiry are based on the same
        // instant.
        var nowUtc = _timeProvider.GetUtcNow().ToUniversalTime();
        return policy.Kind switch
        {
            PublicLinkExpirationKind.None => null,
            PublicLinkExpirationKind.Duration => CreateDurationSchedule(policy, nowUtc),
            PublicLinkExpirationKind.EndOfToday => CreateEndOfTodaySchedule(policy, nowUtc),
            _ => throw new InvalidOperationException("Unknown public link expiration policy."),
        };
    }

    private static PublicLinkExpirationSchedule CreateDurationSchedule(
        PublicLinkExpirationPolicy policy,
        DateTimeOffset nowUtc)
    {
        // A Duration policy without a value counts as an invalid policy, not as "never expires".
        if (policy.Duration is not TimeSpan duration)
        {
            throw new InvalidOperationException("Duration expiration policy requires a duration.");
        }

        // Validates again here because a policy may be built without going through the parser.
        PublicLinkExpirationLimits.ThrowIfInvalidDuration(duration);
        return new PublicLinkExpirationSchedule(policy, nowUtc, nowUtc.Add(duration));
    }

    private PublicLinkExpirationSchedule CreateEndOfTodaySchedule(
        PublicLinkExpirationPolicy policy,
        DateTimeOffset nowUtc)
    {
        var timeZone = _timeProvider.LocalTimeZone;
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        // Expires at local midnight that starts the next day, so "today" at 23:50 lasts ten
        // minutes.
        var nextLocalDay = localNow.Date.AddDays(1);
        // Unspecified kind makes ConvertTimeToUtc read the time in the given zone rather than as
        // the machine's local time. A midnight skipped by a daylight-saving change has no UTC
        // time there; it is read with the standard offset, which places it where the clocks jump.
        var nextLocalDayUnspecified = DateTime.SpecifyKind(nextLocalDay, DateTimeKind.Unspecified);
        var expiresAtUtc = timeZone.IsInvalidTime(nextLocalDayUnspecified)
            ? new DateTimeOffset(nextLocalDayUnspecified, timeZone.GetUtcOffset(nextLocalDayUnspecified)).UtcDateTime
            : TimeZoneInfo.ConvertTimeToUtc(nextLocalDayUnspecified, timeZone);
        return new PublicLinkExpirationSchedule(policy, nowUtc, new DateTimeOffset(expiresAtUtc));
    }
}
