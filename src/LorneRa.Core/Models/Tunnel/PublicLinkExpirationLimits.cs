namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A link lifetime must be longer than zero and at most 40 days; the default is 15 minutes.
/// </summary>
public static class PublicLinkExpirationLimits
{
    public static TimeSpan MaximumDuration { get; } = TimeSpan.FromDays(40);

    public static TimeSpan DefaultDuration { get; } = TimeSpan.FromMinutes(15);

    public static bool IsValidDuration(TimeSpan duration) =>
        duration > TimeSpan.Zero && duration <= MaximumDuration;

    public static void ThrowIfInvalidDuration(TimeSpan duration)
    {
        if (!IsValidDuration(duration))
        {
            throw new ArgumentOutOfRangeException(nameof(duration), duration, "Link lifetime must be longer than zero and at most 40 days.");
        }
    }
}
