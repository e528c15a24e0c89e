namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// The stored Cloudflare rate-limit state; a default instance means no limit was seen.
/// </summary>
public sealed class TunnelRateLimitState
{
    public int Version { get; set; } = 1;

    public DateTimeOffset? CloudflareRateLimitUntilUtc { get; set; }

    public DateTimeOffset? LastRateLimitDetectedAtUtc { get; set; }

    public int ConsecutiveRateLimitCount { get; set; }
}
