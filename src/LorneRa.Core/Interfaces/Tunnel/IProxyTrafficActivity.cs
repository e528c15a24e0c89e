/*
 * Records request activity and open connections for proxied traffic; disposing the handle from
 * TrackOpenConnection ends that tracking.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyTrafficActivity
{
    void RecordRequest(
        PublicLinkTrafficRequestActivity activity);

    void RemoveRecentRequestActivity();

    IDisposable TrackOpenConnection();
}
