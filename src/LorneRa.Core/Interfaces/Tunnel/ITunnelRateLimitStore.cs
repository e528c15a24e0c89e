/*
 * Loads and saves the tunnel rate-limit state; both calls can be cancelled.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelRateLimitStore
{
    Task<TunnelRateLimitState> LoadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        TunnelRateLimitState state,
        CancellationToken cancellationToken = default);
}
