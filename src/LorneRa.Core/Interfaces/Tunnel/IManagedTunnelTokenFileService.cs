/*
 * Creates a token file record from a tunnel token and cleans up stale token files; both calls can
 * be cancelled.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IManagedTunnelTokenFileService
{
    ValueTask<ManagedTunnelTokenFile> CreateAsync(
        string tunnelToken,
        CancellationToken cancellationToken = default);

    Task CleanupStaleFilesAsync(CancellationToken cancellationToken = default);
}
