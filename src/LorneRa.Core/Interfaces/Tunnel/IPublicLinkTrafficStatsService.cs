/*
 * Keeps traffic statistics per local port: requests and open connections are recorded against a
 * port and client identity, read back as snapshots, and reset per port or for all ports.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkTrafficStatsService
{
    /// <summary>
    /// Activity defaults to Recent; the registration returned here is what RemoveRecentActivity
    /// takes later.
    /// </summary>
    PublicLinkTrafficRequestRegistration RecordRequest(
        int port,
        ProxyClientIdentity clientIdentity,
        PublicLinkTrafficRequestActivity activity =
            PublicLinkTrafficRequestActivity.Recent);

    void RemoveRecentActivity(PublicLinkTrafficRequestRegistration request);
    /// <summary>
    /// Disposing the returned handle ends tracking of this connection.
    /// </summary>
    IDisposable TrackOpenConnection(int port, ProxyClientIdentity clientIdentity);
    PublicLinkTrafficSnapshot GetSnapshot(int port);
    void Reset(int port);
    void ResetAll();
}
