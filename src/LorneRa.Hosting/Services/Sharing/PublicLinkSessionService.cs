using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.Sharing;

namespace LorneRa.Hosting.Services.Sharing;

/// <summary>
/// Starts quick links through the tunnel service, and lists, stops and updates the links of
/// every public tunnel runtime (quick and custom-domain), each keyed by its local port.
/// </summary>
public sealed class PublicLinkSessionService : IPublicLinkSessionService
{
    private readonly ITunnelService _tunnelService;
    private readonly IReadOnlyList<IPublicTunnelRuntime> _runtimes;

    public PublicLinkSessionService(ITunnelService tunnelService, IEnumerable<IPublicTunnelRuntime> runtimes)
    {
        _tunnelService = tunnelService;
        _runtimes = runtimes.ToArray();
    }

    public Task<TunnelResult> StartAsync(TunnelRequest request)
    {
        return _tunnelService.StartAsync(request);
    }

    public async Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync()
    {
        var tunnels = new List<ActiveTunnel>();
        foreach (var runtime in _runtimes)
        {
            tunnels.AddRange(await runtime.GetActiveTunnelsAsync().ConfigureAwait(false));
        }

        return tunnels;
    }

    /// <summary>
    /// Every runtime is asked: one port has one public route at a time, and a runtime that holds
    /// nothing for the port does nothing. The quick-link runtime also stops a start still in
    /// progress.
    /// </summary>
    public async Task DeactivateAsync(int port)
    {
        foreach (var runtime in _runtimes)
        {
            await runtime.DeactivateAsync(port).ConfigureAwait(false);
        }
    }

    public async Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection)
    {
        foreach (var runtime in _runtimes)
        {
            await runtime.UpdatePasswordProtectionAsync(port, passwordProtection).ConfigureAwait(false);
        }
    }
}
