namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Wrong passwords allowed per visitor before a lockout: 3 to 10, default 3. A lockout lasts five
/// minutes.
/// </summary>
public static class TunnelPasswordAttemptLimits
{
    public const int MinimumMaxFailedAttempts = 3;

    public const int MaximumMaxFailedAttempts = 10;

    public const int DefaultMaxFailedAttempts = 3;

    public static TimeSpan LockoutDuration { get; } = TimeSpan.FromMinutes(5);

    public static bool IsValidMaxFailedAttempts(int value) =>
        value is >= MinimumMaxFailedAttempts and <= MaximumMaxFailedAttempts;

    public static void ThrowIfInvalidMaxFailedAttempts(int value)
    {
        if (!IsValidMaxFailedAttempts(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Failed attempts must be between {MinimumMaxFailedAttempts} and {MaximumMaxFailedAttempts}.");
        }
    }
}
