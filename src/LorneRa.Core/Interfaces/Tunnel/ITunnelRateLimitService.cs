/*
 * Rate-limit status for tunnel starts: read it, record a Cloudflare rate limit, or clear it; every
 * call can be cancelled.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelRateLimitService
{
    Task<TunnelRateLimitStatus> GetStatusAsync(
        CancellationToken cancellationToken = default);

    Task<TunnelRateLimitStatus> RecordCloudflareRateLimitAsync(
        CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
