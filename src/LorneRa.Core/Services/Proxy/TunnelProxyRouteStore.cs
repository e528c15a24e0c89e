using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Holds one route per app port and finds it by the host name of its public URL. Quick and custom
/// links share this store, because they share the one proxy. A route keeps its session while it is
/// kept, through deactivation and reactivation, until it is removed.
/// </summary>
public sealed class TunnelProxyRouteStore : ITunnelProxyRouteStore
{
    private readonly object _gate = new();
    private readonly Dictionary<int, Entry> _entries = new();

    public void Activate(TunnelProxyRoute route)
    {
        ArgumentNullException.ThrowIfNull(route);
        var host = GetHost(route.PublicUrl)
            ?? throw new ArgumentException("A proxy route needs an absolute public URL.", nameof(route));
        lock (_gate)
        {
            var session = _entries.TryGetValue(route.Port, out var existing)
                ? existing.State.Session
                : new TunnelProxySession();
            _entries[route.Port] = new Entry(host, new TunnelProxyRouteState(route, true, session));
        }
    }

    public void Deactivate(int port)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(port, out var entry))
            {
                _entries[port] = entry with { State = entry.State with { IsActive = false } };
            }
        }
    }

    public bool UpdatePasswordProtection(
        int port,
        TunnelPasswordProtection passwordProtection)
    {
        ArgumentNullException.ThrowIfNull(passwordProtection);
        lock (_gate)
        {
            if (!_entries.TryGetValue(port, out var entry))
            {
                return false;
            }

            var route = entry.State.Route with { PasswordProtection = passwordProtection };
            _entries[port] = entry with { State = entry.State with { Route = route } };
            return true;
        }
    }

    public void Remove(int port)
    {
        lock (_gate)
        {
            _entries.Remove(port);
        }
    }

    public void RemoveAll()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    /// <summary>
    /// The host may carry a port ("name:443"); case and a trailing dot do not matter. Should two
    /// routes name the same host, the active one wins.
    /// </summary>
    public bool TryGetByHost(string host, out TunnelProxyRouteState? route)
    {
        route = null;
        var normalizedHost = GetHost("http://" + host);
        if (normalizedHost is null)
        {
            return false;
        }

        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                if (entry.Host == normalizedHost
                    && (route is null || (entry.State.IsActive && !route.IsActive)))
                {
                    route = entry.State;
                }
            }
        }

        return route is not null;
    }

    private static string? GetHost(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.IdnHost.TrimEnd('.').ToLowerInvariant()
            : null;

    private sealed record Entry(string Host, TunnelProxyRouteState State);
}
