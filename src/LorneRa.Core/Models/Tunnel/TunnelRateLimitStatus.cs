namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// While IsActive, new quick links are not requested until RetryAfterUtc.
/// </summary>
public sealed class TunnelRateLimitStatus
{
    public bool IsActive { get; init; }

    public DateTimeOffset? RetryAfterUtc { get; init; }

    public TimeSpan Remaining { get; init; }

    public int ConsecutiveRateLimitCount { get; init; }

    public static TunnelRateLimitStatus Inactive(int consecutiveRateLimitCount) =>
        new() { ConsecutiveRateLimitCount = consecutiveRateLimitCount };
}
