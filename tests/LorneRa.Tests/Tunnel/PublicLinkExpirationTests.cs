/*
 * Checks the parser that turns text such as " 1 H 30 m", "2days" or "today" into an expiration
 * policy. It also checks the service that turns a policy into an absolute expiry and a delay,
 * using a TimeProvider whose clock and local zone are fixed. Durations must be above zero and at
 * most 40 days. Refused text yields the shared None policy.
 */
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class PublicLinkExpirationTests
{
    /// <summary>
    /// Case and spaces are ignored and units may be spelled out: " 1 H 30 m" gives 60 + 30 = 90
    /// minutes, and "2days" gives 2880.
    /// </summary>
    [Theory]
    [InlineData(" 1 H 30 m", 90)]
    [InlineData("2days", 2 * 24 * 60)]
    [InlineData("40d", 40 * 24 * 60)]
    public void Durations_within_the_limit_are_parsed(string text, int minutes)
    {
        Assert.True(new PublicLinkExpirationPolicyParser().TryParse(text, out var policy));
        Assert.Equal(PublicLinkExpirationKind.Duration, policy.Kind);
        Assert.Equal(TimeSpan.FromMinutes(minutes), policy.Duration);
    }

    /// <summary>
    /// "40d1m" is one minute past the 40-day limit, "90" has no unit, "1w" uses a unit that is not
    /// accepted, and the last value overflows.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("0m")]
    [InlineData("41d")]
    [InlineData("40d1m")]
    [InlineData("90")]
    [InlineData("1w")]
    [InlineData("99999999999999999999m")]
    public void Zero_too_long_or_malformed_text_is_refused(string text)
    {
        // On failure the out value is the None instance itself, which is why Same is used rather
        // than Equal.
        Assert.False(new PublicLinkExpirationPolicyParser().TryParse(text, out var policy));
        Assert.Same(PublicLinkExpirationPolicy.None, policy);
    }

    [Fact]
    public void Today_ends_at_the_next_local_midnight_and_none_has_no_schedule()
    {
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");
        var time = new FixedTimeProvider(new DateTimeOffset(2026, 3, 1, 21, 50, 0, TimeSpan.Zero), zone);
        var service = new PublicLinkExpirationPolicyService(time);

        Assert.True(new PublicLinkExpirationPolicyParser().TryParse("today", out var today));
        var schedule = service.CreateSchedule(today)!;

        // 21:50 UTC is 23:50 local, so the link lasts ten minutes.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 22, 0, 0, TimeSpan.Zero), schedule.ExpiresAtUtc);
        Assert.Equal(TimeSpan.FromMinutes(10), schedule.Delay);
        Assert.Null(service.CreateSchedule(PublicLinkExpirationPolicy.None));
        // With None, the scheduler sets up nothing and returns null instead of a scheduled
        // callback.
        Assert.Null(new PublicLinkExpirationScheduler(service, time).Schedule(PublicLinkExpirationPolicy.None, _ => Task.CompletedTask));

        // Where clocks jump from 00:00 to 01:00 on 8 March, "today" on 7 March ends at the jump.
        var jump = TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 0, 0, 0), 3, 8);
        var fallBack = TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 1, 0, 0), 11, 1);
        var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1), jump, fallBack);
        var midnightJump = TimeZoneInfo.CreateCustomTimeZone("minus4", TimeSpan.FromHours(-4), "minus4", "minus4", "minus3", [rule]);
        // 03:50 UTC is 23:50 local at UTC-4 on the evening before the jump. Local 00:00 never
        // occurs, and the next day starts at 01:00 at UTC-3, which is 04:00 UTC, ten minutes
        // later.
        var evening = new PublicLinkExpirationPolicyService(new FixedTimeProvider(new DateTimeOffset(2026, 3, 8, 3, 50, 0, TimeSpan.Zero), midnightJump));
        Assert.Equal(new DateTimeOffset(2026, 3, 8, 4, 0, 0, TimeSpan.Zero), evening.CreateSchedule(today)!.ExpiresAtUtc);
    }

    /// <summary>
    /// The clock never moves and the local zone is the one given, so results do not depend on the
    /// host's clock or zone.
    /// </summary>
    private sealed class FixedTimeProvider(DateTimeOffset utcNow, TimeZoneInfo zone) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => utcNow;

        public override TimeZoneInfo LocalTimeZone => zone;
    }
}
