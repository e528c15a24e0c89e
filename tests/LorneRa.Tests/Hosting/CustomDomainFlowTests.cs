using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains.Cloudflare;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Hosting;

public sealed class CustomDomainFlowTests : IDisposable
{
    private static readonly CustomDomainZone Zone = new("z1", "example.com", "a1", "Acme");
    private readonly FakeCloudflareApi _api = new();
    private readonly MemoryCredentialStore _credentials = new();
    private readonly RecordingManagedTunnelService _tunnels = new();
    private readonly CloudflareCustomDomainProvisioningService _provisioning;
    private readonly CloudflareCustomDomainProvider _provider;

    public CustomDomainFlowTests()
    {
        (_provider, _provisioning) = CustomDomainChain.Create(_api.BaseUri, _credentials, _tunnels);
    }

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task Token_is_validated_and_stored_then_zones_are_listed()
    {
        var rejected = await _provider.SaveCredentialAsync("wrong-token");
        Assert.Equal(CustomDomainCredentialValidationFailureReason.CloudflareRejected, rejected.FailureReason);
        Assert.False(await _provider.HasSavedCredentialAsync());

        var accepted = await _provider.SaveCredentialAsync($"  {FakeCloudflareApi.ValidToken} ");

        Assert.True(accepted.IsValid, accepted.ErrorMessage);
        Assert.Equal(FakeCloudflareApi.ValidToken, _credentials.Tokens["cloudflare"]);
        // The permission probes remove the TXT record and tunnel they created.
        Assert.Empty(_api.DnsRecords);
        Assert.Empty(_api.Tunnels);
        Assert.Equal([Zone], await _provider.GetZonesAsync());
    }

    [Theory]
    [InlineData("free", null, CustomDomainHostnameCheckStatus.Available)]
    [InlineData("ours", "LorneRa app:k tunnel:t", CustomDomainHostnameCheckStatus.ManagedByLorneRa)]
    [InlineData("taken", "someone else's", CustomDomainHostnameCheckStatus.ExternallyManaged)]
    [InlineData("-bad", null, CustomDomainHostnameCheckStatus.Invalid)]
    public async Task Hostname_status_reflects_existing_records(
        string label, string? existingComment, CustomDomainHostnameCheckStatus expected)
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        if (existingComment is not null)
            _api.DnsRecords.Add(new JsonObject
            {
                ["id"] = "r0", ["type"] = "A", ["name"] = $"{label}.example.com",
                ["content"] = "192.0.2.1", ["comment"] = existingComment,
            });

        var result = await _provider.CheckHostnameAsync(Zone, label);

        Assert.Equal(expected, result.Status);
        Assert.Equal($"{label}.example.com", result.FullHostname);
    }

    [Fact]
    public async Task Publish_stop_reuse_and_cleanup_drive_cloudflare_and_the_managed_tunnel()
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        var request = new CustomDomainPublishRequest
        {
            StableKey = "app-key", AppName = "My App", OriginUrl = "http://127.0.0.1:3000", Port = 3000,
        };

        var result = await _provider.PublishAsync(
            new CustomDomainPublishSelection(request, Zone, "app", "app.example.com"));

        Assert.Equal("https://app.example.com", result.PublicUrl);
        var (tunnelId, tunnelName) = Assert.Single(_api.Tunnels);
        Assert.StartsWith("lornera-app-example-com-", tunnelName);
        var ingress = _api.TunnelConfigs[tunnelId]!["ingress"]!.AsArray();
        Assert.Equal("app.example.com", (string?)ingress[0]!["hostname"]);
        Assert.Equal(RecordingManagedTunnelService.ProxyOrigin, (string?)ingress[0]!["service"]);
        Assert.Equal("http_status:404", (string?)ingress[1]!["service"]);
        var cname = Assert.Single(_api.DnsRecords);
        Assert.Equal(("CNAME", "app.example.com", $"{tunnelId}.cfargotunnel.com", true),
            ((string?)cname["type"], (string?)cname["name"], (string?)cname["content"], (bool)cname["proxied"]!));
        Assert.Contains("lornera:managed", cname["tags"]!.AsArray().Select(tag => (string?)tag));
        var started = Assert.Single(_tunnels.Started);
        Assert.Equal((3000, "https://app.example.com", $"token-for-{tunnelId}"),
            (started.Port, started.PublicUrl, started.TunnelToken));

        await _provider.StopAsync(3000);
        Assert.Equal([3000], _tunnels.Deactivated);
        Assert.Single(_api.Tunnels);

        var reused = await _provider.TryStartExistingAsync(request);
        Assert.Equal("https://app.example.com", reused?.PublicUrl);
        Assert.Equal(tunnelId, Assert.Single(_api.Tunnels).Key);
        Assert.Single(_api.DnsRecords);
        Assert.Equal(2, _tunnels.Started.Count);

        await _provisioning.CleanupAllAsync();
        Assert.Empty(_api.DnsRecords);
        Assert.Empty(_api.Tunnels);
        Assert.True(_tunnels.StoppedAll);
        Assert.Null(await _provider.TryStartExistingAsync(request));
    }

    [Fact]
    public async Task Failed_tunnel_start_rolls_back_the_dns_record_and_tunnel()
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        _tunnels.FailStart = true;
        var request = new CustomDomainPublishRequest { StableKey = "k", Port = 3000 };

        await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.PublishAsync(
            new CustomDomainPublishSelection(request, Zone, "app", "app.example.com")));

        Assert.Empty(_api.DnsRecords);
        Assert.Empty(_api.Tunnels);
    }

    [Fact]
    public async Task Unauthorized_zone_listing_clears_the_stored_token()
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        _api.TokenRevoked = true;

        Assert.Empty(await _provider.GetZonesAsync());
        Assert.False(_credentials.Tokens.ContainsKey("cloudflare"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Transport_maps_refused_or_silent_server_to_network_exception(bool acceptsButNeverAnswers)
    {
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;
        if (!acceptsButNeverAnswers)
            silent.Stop();
        var transport = new CloudflareApiTransport(
            new HttpClient { Timeout = TimeSpan.FromMilliseconds(500) },
            new Uri($"http://127.0.0.1:{port}/client/v4/"));

        await Assert.ThrowsAsync<CloudflareNetworkException>(
            () => transport.SendAsync<JsonObject>(HttpMethod.Get, "zones?per_page=50", "t"));

        var account = new CloudflareAccountService(
            new CloudflareApiClient(transport), _credentials, new HealthyStorage(),
            NullLogger<CloudflareAccountService>.Instance);
        var result = await account.ValidateAndStoreTokenAsync("t");
        Assert.Equal(CustomDomainCredentialValidationFailureReason.None, result.FailureReason);
        Assert.False(result.IsValid);
        Assert.Empty(_credentials.Tokens);
    }
}
