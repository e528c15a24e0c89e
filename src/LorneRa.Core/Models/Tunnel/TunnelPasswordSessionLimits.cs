namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// How long a visitor stays signed in after a correct password. Only the listed durations, all
/// between 5 minutes and 24 hours, are allowed.
/// </summary>
public static class TunnelPasswordSessionLimits
{
    public static TimeSpan DefaultDuration { get; } = TimeSpan.FromMinutes(30);

    public static IReadOnlyList<TimeSpan> AllowedDurations { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    ];

    public static bool IsValidSessionDuration(TimeSpan value) => AllowedDurations.Contains(value);

    public static void ThrowIfInvalidSessionDuration(TimeSpan value)
    {
        if (!IsValidSessionDuration(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "Password session duration is not one of the allowed durations.");
        }
    }
}
