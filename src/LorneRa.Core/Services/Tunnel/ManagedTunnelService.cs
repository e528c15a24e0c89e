/*
 * Keeps at most one cloudflared process per local port and mirrors each one as a route in the
 * proxy service. A single semaphore serializes every read and change of the port map, so starting,
 * listing, deactivating and stopping never interleave; only the proxy origin call and the password
 * update skip it. A start either reuses a matching entry, or stops it and launches a new process
 * once the binary and proxy are ready. Deactivation keeps the process and entry but turns the
 * share off, and a later matching start turns it back on.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Coordinates cloudflared token (custom hostname) tunnel lifetimes by local port.
/// </summary>
public sealed class ManagedTunnelService(
    ITunnelBinaryManager binaryManager,
    Func<IManagedTunnelProcess> processFactory,
    ITunnelProxyService proxyService,
    ILogger<ManagedTunnelService> logger)
    : IManagedTunnelService, IPublicTunnelRuntime
{
    /// <summary>
    /// Held for the whole body of each method that touches the map, including awaits on process and
    /// proxy startup, so a slow start holds up other calls until it finishes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by local port; an entry is added only after its process started and its route was
    /// activated, and it stays while deactivated.
    /// </summary>
    private readonly Dictionary<int, ManagedTunnelState> _activeTunnels = new();
    private readonly ITunnelBinaryManager _binaryManager = binaryManager;
    private readonly Func<IManagedTunnelProcess> _processFactory = processFactory;
    private readonly ITunnelProxyService _proxyService = proxyService;
    private readonly ILogger<ManagedTunnelService> _logger = logger;

    /// <summary>
    /// Used when no logger is supplied; log calls then go nowhere.
    /// </summary>
    public ManagedTunnelService(
        ITunnelBinaryManager binaryManager,
        Func<IManagedTunnelProcess> processFactory,
        ITunnelProxyService proxyService)
        : this(binaryManager, processFactory, proxyService, NullLogger<ManagedTunnelService>.Instance)
    {
    }

    /// <inheritdoc />
    public Task<string> EnsureProxyOriginAsync()
    {
        return _proxyService.EnsureStartedAsync();
    }

    /// <inheritdoc />
    public async Task<TunnelResult> StartAsync(ManagedTunnelRequest request)
    {
        // Runs before the gate, so a malformed request fails without waiting on other calls.
        ValidateRequest(request);

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_activeTunnels.TryGetValue(request.Port, out var existing))
            {
                // Reuse keeps the running process, but the route is re-activated from the new
                // request, so settings such as password protection or invalid-certificate handling
                // take the new values. The tunnel token is not compared.
                if (CanReuse(existing, request))
                {
                    ActivateProxyRoute(request);
                    existing.Activate();
                    _logger.LogInformation(
                        "managed tunnel reused port={Port} publicHost={PublicHost}",
                        request.Port,
                        GetHostForLog(request.PublicUrl));
                    return CreateResult(request);
                }

                // If the stop throws, the proxy route is already removed but the entry stays in
                // the map and the exception leaves StartAsync.
                await StopExistingAsync(request.Port, existing).ConfigureAwait(false);
                _activeTunnels.Remove(request.Port);
            }

            // The binary and proxy must be ready before the process is created; a failure here
            // leaves no new entry and no process.
            var binaryPath = await _binaryManager.EnsureBinaryAsync().ConfigureAwait(false);
            await _proxyService.EnsureStartedAsync().ConfigureAwait(false);
            var process = _processFactory();

            try
            {
                await process.StartAsync(binaryPath, request.TunnelToken, request.Port).ConfigureAwait(false);
                // The route is added only after the process has started, and the entry is recorded
                // last, so the map never holds a tunnel whose start failed.
                ActivateProxyRoute(request);
                _activeTunnels[request.Port] = new ManagedTunnelState(
                    request.Port,
                    request.OriginUrl,
                    request.PublicUrl,
                    request.Fingerprint,
                    process,
                    isShareActive: true);

                _logger.LogInformation(
                    "managed tunnel started port={Port} publicHost={PublicHost}",
                    request.Port,
                    GetHostForLog(request.PublicUrl));
                return CreateResult(request);
            }
            catch
            {
                // Removes any route ActivateProxyRoute may have added, then stops the process
                // without letting a stop failure replace the start failure, which is rethrown.
                _proxyService.Remove(request.Port);
                await StopProcessBestEffortAsync(process).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Copies the entries into a new array while the gate is held, so callers get a
            // snapshot that later starts or stops do not change.
            return _activeTunnels.Values
                .Select(tunnel => new ActiveTunnel
                {
                    Port = tunnel.Port,
                    OriginUrl = tunnel.OriginUrl,
                    PublicUrl = tunnel.PublicUrl,
                    Fingerprint = tunnel.Fingerprint,
                    IsShareActive = tunnel.IsShareActive,
                })
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeactivateAsync(int port)
    {
        _logger.LogInformation("managed tunnel deactivate requested port={Port}", port);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An unknown port is a no-op rather than an error.
            if (!_activeTunnels.TryGetValue(port, out var tunnel))
            {
                return;
            }

            // Only the share flag and the proxy route are turned off; the process keeps running
            // and the entry stays, so a matching StartAsync can reactivate it without relaunching.
            tunnel.Deactivate();
            _proxyService.Deactivate(port);
            _logger.LogInformation("managed tunnel deactivated port={Port}", port);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task UpdatePasswordProtectionAsync(
        int port,
        TunnelPasswordProtection passwordProtection)
    {
        // Goes straight to the proxy without the gate or a map lookup, so it applies to whatever
        // route the proxy holds for the port.
        ArgumentNullException.ThrowIfNull(passwordProtection);
        _proxyService.UpdatePasswordProtection(port, passwordProtection);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAllAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Iterates a snapshot because each entry is stopped asynchronously; each entry leaves
            // the map once stopped, so a throwing stop leaves only it and the remaining entries.
            foreach (var tunnel in _activeTunnels.ToArray())
            {
                await StopExistingAsync(tunnel.Key, tunnel.Value).ConfigureAwait(false);
                _activeTunnels.Remove(tunnel.Key);
            }

            _activeTunnels.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The finally removes the proxy route and logs even when the process stop throws; the
    /// exception still reaches the caller.
    /// </summary>
    private async Task StopExistingAsync(int port, ManagedTunnelState existing)
    {
        try
        {
            await existing.Process.StopAsync().ConfigureAwait(false);
        }
        finally
        {
            _proxyService.Remove(port);
            _logger.LogInformation("managed tunnel stopped port={Port}", port);
        }
    }

    private void ActivateProxyRoute(ManagedTunnelRequest request)
    {
        _proxyService.Activate(new TunnelProxyRoute
        {
            Port = request.Port,
            PublicUrl = request.PublicUrl,
            OriginUrl = request.OriginUrl,
            AllowInvalidOriginCertificate = request.AllowInvalidOriginCertificate,
            Fingerprint = request.Fingerprint,
            PasswordProtection = request.PasswordProtection,
        });
    }

    /// <summary>
    /// Public URLs compare case-insensitively, origin and fingerprint exactly; a null fingerprint
    /// matches only another null.
    /// </summary>
    private static bool CanReuse(ManagedTunnelState existing, ManagedTunnelRequest request)
    {
        return string.Equals(existing.PublicUrl, request.PublicUrl, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.OriginUrl, request.OriginUrl, StringComparison.Ordinal)
            && string.Equals(existing.Fingerprint, request.Fingerprint, StringComparison.Ordinal);
    }

    private static TunnelResult CreateResult(ManagedTunnelRequest request)
    {
        return new TunnelResult
        {
            Port = request.Port,
            PublicUrl = request.PublicUrl,
        };
    }

    private static void ValidateRequest(ManagedTunnelRequest request)
    {
        if (request.Port < 1
            || string.IsNullOrWhiteSpace(request.OriginUrl)
            || string.IsNullOrWhiteSpace(request.PublicUrl)
            || string.IsNullOrWhiteSpace(request.TunnelToken))
        {
            throw new ArgumentException(
                "A managed tunnel request requires a port, origin URL, public URL, and tunnel token.",
                nameof(request));
        }
    }

    private static async Task StopProcessBestEffortAsync(IManagedTunnelProcess process)
    {
        try
        {
            await process.StopAsync().ConfigureAwait(false);
        }
        catch
        {
            // The original startup failure is the actionable exception.
        }
    }

    private static string GetHostForLog(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? uri.Host
            : "invalid";
    }

    private sealed class ManagedTunnelState(
        int port,
        string originUrl,
        string publicUrl,
        string? fingerprint,
        IManagedTunnelProcess process,
        bool isShareActive)
    {
        public int Port { get; } = port;

        public string OriginUrl { get; } = originUrl;

        public string PublicUrl { get; } = publicUrl;

        public string? Fingerprint { get; } = fingerprint;

        public IManagedTunnelProcess Process { get; } = process;

        public bool IsShareActive { get; private set; } = isShareActive;

        public void Activate()
        {
            IsShareActive = true;
        }

        public void Deactivate()
        {
            IsShareActive = false;
        }
    }
}
