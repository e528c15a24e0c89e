namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Cloudflare refused a quick link because of its rate limit; Status says when to try again.
/// </summary>
public sealed class CloudflareRateLimitException : Exception
{
    public CloudflareRateLimitException(TunnelRateLimitStatus status, Exception? innerException)
        : base("Cloudflare is limiting new quick links for now.", innerException)
    {
        Status = status;
    }

    public TunnelRateLimitStatus Status { get; }
}
