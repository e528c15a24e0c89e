using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains.Cloudflare;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Hosting;

/// <summary>
/// The secure storage around the custom-domain flow, kept in memory; FailReads stands for a
/// storage tool that is missing.
/// </summary>
internal sealed class MemoryCredentialStore : ICustomDomainCredentialStore
{
    public Dictionary<string, string> Tokens { get; } = [];
    public bool FailReads { get; set; }

    public Task<string?> GetTokenAsync(string providerId, CancellationToken cancellationToken = default) =>
        FailReads
            ? throw new InvalidOperationException("secret-tool is not installed")
            : Task.FromResult(Tokens.GetValueOrDefault(providerId));

    public Task SaveTokenAsync(string providerId, string token, CancellationToken cancellationToken = default)
    {
        Tokens[providerId] = token;
        return Task.CompletedTask;
    }

    public Task DeleteTokenAsync(string providerId, CancellationToken cancellationToken = default)
    {
        Tokens.Remove(providerId);
        return Task.CompletedTask;
    }
}

internal sealed class HealthyStorage : ISecureCredentialStorageDiagnosticsService
{
    public Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new SecureCredentialStorageDiagnosticResult(true, "ok"));
}

/// <summary>
/// Records what the custom-domain flow asks of the managed tunnel instead of running cloudflared.
/// </summary>
internal sealed class RecordingManagedTunnelService : IManagedTunnelService
{
    public const string ProxyOrigin = "http://127.0.0.1:4321";
    public List<ManagedTunnelRequest> Started { get; } = [];
    public List<int> Deactivated { get; } = [];
    public bool FailStart { get; set; }
    public bool StoppedAll { get; private set; }

    public Task<string> EnsureProxyOriginAsync() => Task.FromResult(ProxyOrigin);

    public Task<TunnelResult> StartAsync(ManagedTunnelRequest request)
    {
        if (FailStart)
            throw new InvalidOperationException("cloudflared did not connect");
        Started.Add(request);
        return Task.FromResult(new TunnelResult { Port = request.Port, PublicUrl = request.PublicUrl });
    }

    public Task StopAllAsync()
    {
        StoppedAll = true;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync() =>
        Task.FromResult<IReadOnlyList<ActiveTunnel>>([]);

    public Task DeactivateAsync(int port)
    {
        Deactivated.Add(port);
        return Task.CompletedTask;
    }

    public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection) =>
        Task.CompletedTask;
}

/// <summary>
/// The real custom-domain chain (client, transport, account, hostname, provisioning, provider) as
/// the Hosting DI file joins it, over the given Cloudflare API base and fakes.
/// </summary>
internal static class CustomDomainChain
{
    public static (CloudflareCustomDomainProvider Provider, CloudflareCustomDomainProvisioningService Provisioning) Create(
        Uri apiBase, ICustomDomainCredentialStore credentials, IManagedTunnelService tunnels)
    {
        var client = new CloudflareApiClient(new CloudflareApiTransport(new HttpClient(), apiBase));
        var account = new CloudflareAccountService(
            client, credentials, new HealthyStorage(), NullLogger<CloudflareAccountService>.Instance);
        var sessions = new InMemoryCustomDomainSessionStore();
        var provisioning = new CloudflareCustomDomainProvisioningService(account, client, sessions, tunnels);
        return (new CloudflareCustomDomainProvider(
            account, new CloudflareHostnameAvailabilityService(account, client), provisioning, sessions), provisioning);
    }
}
