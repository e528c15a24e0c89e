namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Password settings of a link. Only a salted PBKDF2 hash of the password is kept, never the
/// password itself; Disabled carries no hash.
/// </summary>
public sealed record TunnelPasswordProtection
{
    public static TunnelPasswordProtection Disabled { get; } = new();

    public bool IsEnabled { get; init; }

    public int MaxFailedAttempts { get; init; } = TunnelPasswordAttemptLimits.DefaultMaxFailedAttempts;

    public TimeSpan AccessSessionDuration { get; init; } = TunnelPasswordSessionLimits.DefaultDuration;

    /// <summary>
    /// Base64 of the random salt.
    /// </summary>
    public string PasswordSalt { get; init; } = string.Empty;

    /// <summary>
    /// Base64 of the PBKDF2-SHA256 hash of the password with PasswordSalt.
    /// </summary>
    public string PasswordHash { get; init; } = string.Empty;

    public int HashIterations { get; init; }

    public TunnelPasswordProtection WithMaxFailedAttempts(int maxFailedAttempts)
    {
        TunnelPasswordAttemptLimits.ThrowIfInvalidMaxFailedAttempts(maxFailedAttempts);
        return this with { MaxFailedAttempts = maxFailedAttempts };
    }

    public TunnelPasswordProtection WithAccessSessionDuration(TimeSpan accessSessionDuration)
    {
        TunnelPasswordSessionLimits.ThrowIfInvalidSessionDuration(accessSessionDuration);
        return this with { AccessSessionDuration = accessSessionDuration };
    }
}
