/*
 * Traffic activity that records nothing. TrackOpenConnection hands out one shared lease whose
 * Dispose does nothing, so callers can dispose it any number of times.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

internal sealed class NullProxyTrafficActivity : IProxyTrafficActivity
{
    public static readonly NullProxyTrafficActivity Instance = new();

    private NullProxyTrafficActivity()
    {
    }

    public void RecordRequest(PublicLinkTrafficRequestActivity activity)
    {
    }

    public void RemoveRecentRequestActivity()
    {
    }

    public IDisposable TrackOpenConnection()
    {
        return NullLease.Instance;
    }

    private sealed class NullLease : IDisposable
    {
        public static readonly NullLease Instance = new();

        private NullLease()
        {
        }

        public void Dispose()
        {
        }
    }
}
