/*
 * Runs the quick-link flow through a real TunnelService, CloudflareTunnelProcess and the kit's
 * proxy. A shell script in a temporary directory plays cloudflared and appends a line to a starts
 * file each time it is launched. CreateService gives the service a fixed binary path and app-data
 * directory, plus a cleaner and readiness probe that do nothing, so the scripts and the directory
 * are the only outside pieces. Every test returns early on Windows, where the scripts cannot run.
 */
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Host.Tunnel;
using LorneRa.Core.Services.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Proxy;

/// <summary>
/// Publishing on a quick link through the real TunnelService, CloudflareTunnelProcess and proxy,
/// with shell scripts printing what cloudflared prints.
/// </summary>
public sealed class QuickLinkFlowTests : IDisposable
{
    // A quick tunnel that opens: an error line naming the service's API host first, then the
    // banner with the link, then the registered connection. Each start is counted in "starts".
    private const string OpeningCloudflared = """
        [ "$1 $2 $3" = "tunnel --no-autoupdate --url" ] || exit 2
        echo start >> "$(dirname "$0")/starts"
        echo '2026-01-01T00:00:00Z INF Requesting new quick Tunnel on trycloudflare.com...' >&2
        echo '2026-01-01T00:00:00Z WRN retrying Post "https://api.trycloudflare.com/tunnel"' >&2
        echo "2026-01-01T00:00:01Z INF |  https://quick-$$.trycloudflare.com                     |" >&2
        echo '2026-01-01T00:00:02Z INF Registered tunnel connection connIndex=0 connection=1 event=0 ip=127.0.0.1 location=test protocol=quic' >&2
        exec sleep 60
        """;

    /// <summary>
    /// Appends to starts, prints a 429 error carrying code 1015 from the quick-tunnel request, and
    /// exits 1 without printing a link.
    /// </summary>
    private const string RateLimitedCloudflared = """
        echo start >> "$(dirname "$0")/starts"
        echo '2026-01-01T00:00:00Z ERR Error unmarshaling QuickTunnel response: error code: 1015 status_code="429 Too Many Requests"' >&2
        echo '2026-01-01T00:00:00Z failed to request quick Tunnel: Too Many Requests' >&2
        exit 1
        """;

    /// <summary>
    /// Holds the script, the starts file and the rate-limit store; it is deleted with its contents
    /// after the kit is disposed.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("lornera-quick-").FullName;
    private readonly ProxyTestKit _kit = new();

    public void Dispose()
    {
        _kit.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task A_quick_link_serves_the_app_until_stopped_and_a_new_start_reuses_the_warm_tunnel()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var service = CreateService(OpeningCloudflared);
        var request = new TunnelRequest { Port = 3000, OriginUrl = _kit.App.BaseUrl };
        try
        {
            var result = await service.StartAsync(request);

            // The $$ in the script puts the shell's process id into the host, which is why the
            // pattern expects digits.
            Assert.Matches(@"^https://quick-\d+\.trycloudflare\.com$", result.PublicUrl);
            var host = new Uri(result.PublicUrl).Host;
            using var visitor = await _kit.CreateVisitorAsync();
            // The app echoes the path and query, and X-Forwarded-Host shows the quick-link host
            // that the visitor used.
            Assert.Equal($"app /page?q=1 forwarded-host={host}", await visitor.GetStringAsync($"http://{host}/page?q=1"));
            Assert.Equal("hello", await _kit.EchoOverWebSocketAsync(host, "hello"));
            var traffic = _kit.Traffic.GetSnapshot(3000);
            // Two requests from one visitor address: the HTTP GET and the WebSocket handshake.
            Assert.Equal((2, 1), (traffic.RequestCount, traffic.UniqueVisitorCount));

            await service.DeactivateAsync(3000);
            using var stopped = await visitor.GetAsync($"http://{host}/page");
            // With the route gone, the proxy's own default page answers with 502.
            Assert.Equal(502, (int)stopped.StatusCode);
            Assert.Contains("lornera-proxy-default", await stopped.Content.ReadAsStringAsync());

            var again = await service.StartAsync(request);
            // The second start returns the same link without a fresh banner from a new process.
            Assert.Equal(result.PublicUrl, again.PublicUrl);
            Assert.Equal($"app /again forwarded-host={host}", await visitor.GetStringAsync($"http://{host}/again"));
            // starts holds a single line, so the second start reused the running cloudflared
            // instead of launching another.
            Assert.Single(File.ReadAllLines(Path.Combine(_directory, "starts")));
        }
        finally
        {
            // Stopping all tunnels ends the sleeping script, so no process outlives the test.
            await service.StopAllAsync();
        }
    }

    [Fact]
    public async Task A_fourth_link_is_refused_while_three_are_shared_and_then_takes_the_slot_of_a_stopped_one()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var service = CreateService(OpeningCloudflared);
        try
        {
            // These three links fill every slot the service allows.
            foreach (var port in new[] { 3001, 3002, 3003 })
            {
                await service.StartAsync(new TunnelRequest { Port = port, OriginUrl = _kit.App.BaseUrl });
            }

            var fourth = new TunnelRequest { Port = 3004, OriginUrl = _kit.App.BaseUrl };
            await Assert.ThrowsAsync<TunnelSlotLimitExceededException>(() => service.StartAsync(fourth));

            // Deactivating 3001 frees its slot for the fourth link.
            await service.DeactivateAsync(3001);
            await service.StartAsync(fourth);

            // Ports are sorted so the check does not depend on the order in which tunnels are
            // listed.
            var ports = (await service.GetActiveTunnelsAsync()).Select(tunnel => tunnel.Port).Order();
            Assert.Equal([3002, 3003, 3004], ports);
        }
        finally
        {
            await service.StopAllAsync();
        }
    }

    [Fact]
    public async Task A_rate_limited_start_records_the_cooldown_and_the_next_start_is_refused_before_running_cloudflared()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var service = CreateService(RateLimitedCloudflared);
        var request = new TunnelRequest { Port = 3000, OriginUrl = _kit.App.BaseUrl };

        var error = await Assert.ThrowsAsync<CloudflareRateLimitException>(() => service.StartAsync(request));

        Assert.True(error.Status.IsActive);
        // The cooldown just recorded should have about an hour left; the lower bound leaves a
        // minute for the test's own run time.
        Assert.InRange(error.Status.Remaining, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        // The inner exception carries the classification parsed from the script's output: HTTP
        // status 429 and error code "1015".
        var cause = Assert.IsType<TunnelStartException>(error.InnerException);
        Assert.Equal((429, "1015"), (cause.Classification.HttpStatusCode, cause.Classification.CloudflareErrorCode));
        // The cooldown is persisted to the JSON store in the test directory.
        Assert.True(File.Exists(Path.Combine(_directory, JsonTunnelRateLimitStore.FileName)));

        // The repeat start is refused from the stored cooldown, and starts still has one line, so
        // the script ran only once.
        await Assert.ThrowsAsync<CloudflareRateLimitException>(() => service.StartAsync(request));
        Assert.Single(File.ReadAllLines(Path.Combine(_directory, "starts")));
    }

    [Theory]
    [InlineData("echo '|  https://early-1.trycloudflare.com  |' >&2\necho 'ERR dial tcp: connection refused' >&2\nexit 1", TunnelStartFailureReason.NetworkUnavailable)]
    [InlineData(null, TunnelStartFailureReason.CloudflaredMissing)]
    public async Task A_start_that_fails_before_a_registered_connection_throws_the_classified_output(string? script, TunnelStartFailureReason reason)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var binaryPath = script is null
            ? Path.Combine(_directory, "missing-cloudflared")
            : ProxyTestKit.WriteScript(_directory, "cloudflared", script);
        // The process is started directly, without TunnelService, so only its own classification
        // is tested.
        var process = new CloudflareTunnelProcess(new TunnelStartFailureClassifier());

        var error = await Assert.ThrowsAsync<TunnelStartException>(
            () => process.StartAsync(binaryPath, new TunnelRequest { Port = 3000, OriginUrl = "http://127.0.0.1:9" }));

        Assert.Equal(reason, error.Reason);
        // IsRunning is false, so a failed start leaves no process behind.
        Assert.False(process.IsRunning);
        if (script is not null)
        {
            // The thrown message includes the script's error output.
            Assert.Contains("connection refused", error.Message);
        }
    }

    /// <summary>
    /// Each service gets a factory for fresh CloudflareTunnelProcess instances sharing one
    /// classifier, plus the kit's proxy and a rate-limit store rooted in the test directory.
    /// </summary>
    private TunnelService CreateService(string script)
    {
        var binaryPath = ProxyTestKit.WriteScript(_directory, "cloudflared", script);
        var classifier = new TunnelStartFailureClassifier();
        return new TunnelService(
            new FixedBinaryManager(binaryPath),
            new NoProcessCleaner(),
            () => new CloudflareTunnelProcess(classifier),
            _kit.Proxy,
            new NoReadinessProbe(),
            new TunnelStartSerializer(),
            new TunnelRateLimitService(new JsonTunnelRateLimitStore(new FixedAppData(_directory)), TimeProvider.System),
            classifier,
            NullLogger<TunnelService>.Instance);
    }

    private sealed class FixedBinaryManager(string binaryPath) : ITunnelBinaryManager
    {
        public string BinaryPath => binaryPath;

        /// <summary>
        /// The script's path is returned as is, and progress is never reported.
        /// </summary>
        public Task<string> EnsureBinaryAsync(IProgress<TunnelBinarySetupProgress>? progress = null) => Task.FromResult(binaryPath);
    }

    private sealed class NoProcessCleaner : ITunnelProcessCleaner
    {
        /// <summary>
        /// Does nothing, so no process is stopped by its binary path.
        /// </summary>
        public Task StopByBinaryPathAsync(string binaryPath) => Task.CompletedTask;
    }

    private sealed class NoReadinessProbe : IPublicUrlReadinessProbe
    {
        /// <summary>
        /// Returns at once, so the fake quick link is never probed over the network.
        /// </summary>
        public Task WaitUntilReadyAsync(string publicUrl, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class FixedAppData(string directory) : IAppDataPathProvider
    {
        public string GetAppDataDirectory() => directory;
    }
}
