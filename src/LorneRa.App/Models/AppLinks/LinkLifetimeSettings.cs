/*
 * Holds a link lifetime choice, either a preset or a custom span of days, hours and minutes, along
 * with the expiration policy derived from it. Create clamps the span fields and replaces an
 * undefined preset before storing it. It computes the policy only when the lifetime is enabled and
 * uses None otherwise. Presets map to fixed durations or to the end of today, while Custom sums
 * its parts.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed record LinkLifetimeSettings
{
    public static LinkLifetimeSettings Disabled { get; } = new();

    public bool IsEnabled { get; init; }

    public LinkLifetimePresetKind Preset { get; init; }

    /// <summary>
    /// Minutes starts at 15 while Hours and Days start at 0, and the Disabled instance carries
    /// these defaults.
    /// </summary>
    public int Minutes { get; init; } = 15;

    public int Hours { get; init; }

    public int Days { get; init; }

    public PublicLinkExpirationPolicy ExpirationPolicy { get; init; } = PublicLinkExpirationPolicy.None;

    public static LinkLifetimeSettings Create(
        bool isEnabled,
        LinkLifetimePresetKind preset,
        int minutes,
        int hours,
        int days)
    {
        // Clamping keeps each part in range: minutes 75 becomes 59, hours -3 becomes 0, and days
        // 90 becomes 40.
        var normalizedMinutes = Math.Clamp(minutes, 0, 59);
        var normalizedHours = Math.Clamp(hours, 0, 23);
        var normalizedDays = Math.Clamp(days, 0, 40);

        return new LinkLifetimeSettings
        {
            IsEnabled = isEnabled,
            Preset = Enum.IsDefined(typeof(LinkLifetimePresetKind), preset)
                ? preset
                : LinkLifetimePresetKind.FifteenMinutes,
            Minutes = normalizedMinutes,
            Hours = normalizedHours,
            Days = normalizedDays,
            ExpirationPolicy = isEnabled
                ? CreateExpirationPolicy(preset, normalizedMinutes, normalizedHours, normalizedDays)
                : PublicLinkExpirationPolicy.None
        };
    }

    private static PublicLinkExpirationPolicy CreateExpirationPolicy(
        LinkLifetimePresetKind preset,
        int minutes,
        int hours,
        int days)
    {
        return preset switch
        {
            LinkLifetimePresetKind.FifteenMinutes =>
                PublicLinkExpirationPolicy.ForDuration(TimeSpan.FromMinutes(15)),
            LinkLifetimePresetKind.ThirtyMinutes =>
                PublicLinkExpirationPolicy.ForDuration(TimeSpan.FromMinutes(30)),
            LinkLifetimePresetKind.OneHour =>
                PublicLinkExpirationPolicy.ForDuration(TimeSpan.FromHours(1)),
            LinkLifetimePresetKind.ThreeHours =>
                PublicLinkExpirationPolicy.ForDuration(TimeSpan.FromHours(3)),
            LinkLifetimePresetKind.OneDay =>
                PublicLinkExpirationPolicy.ForDuration(TimeSpan.FromDays(1)),
            LinkLifetimePresetKind.Today =>
                PublicLinkExpirationPolicy.UntilEndOfToday,
            LinkLifetimePresetKind.Custom =>
                CreateCustomExpirationPolicy(minutes, hours, days),
            _ =>
                PublicLinkExpirationPolicy.ForDuration(PublicLinkExpirationLimits.DefaultDuration)
        };
    }

    private static PublicLinkExpirationPolicy CreateCustomExpirationPolicy(int minutes, int hours, int days)
    {
        // For example, days 1, hours 2 and minutes 30 sum to 1 day 2 hours 30 minutes before the
        // limit check; if the limits reject that sum, the default duration is used instead.
        var duration =
            TimeSpan.FromDays(days) +
            TimeSpan.FromHours(hours) +
            TimeSpan.FromMinutes(minutes);

        if (!PublicLinkExpirationLimits.IsValidDuration(duration))
        {
            duration = PublicLinkExpirationLimits.DefaultDuration;
        }

        return PublicLinkExpirationPolicy.ForDuration(duration);
    }
}
