namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// RetryAfter is the time left until the lockout ends, zero when not locked out.
/// </summary>
public sealed record TunnelPasswordLockout(bool IsLockedOut, TimeSpan RetryAfter)
{
    public static TunnelPasswordLockout None { get; } = new(false, TimeSpan.Zero);
}
