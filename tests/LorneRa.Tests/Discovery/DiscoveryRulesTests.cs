using System.Net;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Models.System;
using LorneRa.Core.Services.Discovery;
using LorneRa.Core.Services.Discovery.Linux;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Discovery;

public sealed class DiscoveryRulesTests
{
    [Fact]
    public void Linux_proc_tables_give_listeners_with_their_owner_and_tolerate_a_missing_tcp6()
    {
        var proc = new FakeProcFileSystem();
        proc.Files["/proc/net/tcp"] =
            "  sl  local_address rem_address   st tx_queue rx_queue tr tm->when retrnsmt   uid  timeout inode\n" +
            "   0: 0100007F:1F90 00000000:0000 0A 00000000:00000000 00:00000000 00000000  1000        0 111 1 0 100 0 0 10 0\n" +
            "   1: 0100007F:1F90 0100007F:D431 01 00000000:00000000 00:00000000 00000000  1000        0 555 1 0 20 4 30 10 -1\n" +
            "   2: 00000000:0016 00000000:0000 0A 00000000:00000000 00:00000000 00000000     0        0 333 1 0 100 0 0 10 0";
        proc.Files["/proc/net/tcp6"] =
            "  sl  local_address                         remote_address                        st tx_queue rx_queue tr tm->when retrnsmt   uid  timeout inode\n" +
            "   0: 00000000000000000000000001000000:0BB8 00000000000000000000000000000000:0000 0A 00000000:00000000 00:00000000 00000000  1000        0 222 1 0 100 0 0 10 0\n" +
            "   1: 0000000000000000FFFF00000100007F:1F40 00000000000000000000000000000000:0000 0A 00000000:00000000 00:00000000 00000000  1000        0 444 1 0 100 0 0 10 0";
        proc.Links["/proc/42/fd/7"] = "socket:[111]";
        proc.Links["/proc/42/fd/1"] = "/dev/null";
        proc.Links["/proc/9/fd/3"] = "socket:[333]";
        proc.Files["/proc/42/comm"] = "node\n";
        proc.Files["/proc/42/status"] = "Name:\tnode\nUid:\t1000\t1000\t1000\t1000\n";
        proc.Files["/proc/9/comm"] = "sshd\n";
        proc.Files["/proc/9/status"] = "Name:\tsshd\nUid:\t0\t0\t0\t0\n";
        proc.Files["/proc/self/status"] = "Uid:\t1000\t1000\t1000\t1000\n";
        proc.Files["/etc/passwd"] = "root:x:0:0:root:/root:/bin/sh\nalice:x:1000:1000::/home/alice:/bin/sh\n";

        var provider = new LinuxListeningPortProvider(proc, NullLogger<LinuxListeningPortProvider>.Instance);
        var enricher = new ListeningPortEnricher(new LinuxProcessMetadataProvider(proc, NullLogger<LinuxProcessMetadataProvider>.Instance));
        var ports = enricher.Enrich(provider.GetListeningPorts()).Cast<ListeningPortInfo>().ToList();

        Assert.Equal(["127.0.0.1:8080", "0.0.0.0:22", "[::1]:3000", "127.0.0.1:8000"], ports.Select(port => new IPEndPoint(port.Address, port.Port).ToString()));
        var node = ports[0].Process!;
        Assert.Equal((42, "node", "alice", true, false), (node.ProcessId, node.ProcessName, node.UserName, node.IsUserInteractiveProcess, node.IsSystemAccount));
        Assert.True(ports[1].Process!.IsSystemAccount);
        Assert.Null(ports[2].Process);

        proc.Files.Remove("/proc/net/tcp6");
        Assert.Equal(2, provider.GetListeningPorts().Count);
    }

    [Theory]
    [InlineData("127.0.0.1", 4000, 77, "node", false, false, true, 55, false, PortSafetyLevel.Safe, true)]
    [InlineData("127.0.0.1", 4000, 99, "node", false, false, true, 55, true, PortSafetyLevel.Safe, false)] // this app's own process
    [InlineData("127.0.0.1", 20241, 77, "cloudflared", false, false, true, 90, true, PortSafetyLevel.Unknown, false)]
    [InlineData("10.1.2.3", 4000, 77, "node", false, false, true, 90, true, PortSafetyLevel.Safe, false)] // not reachable on loopback
    [InlineData("0.0.0.0", 4000, 77, "myserver", false, false, true, 55, false, PortSafetyLevel.Unknown, false)] // unknown owner needs 80
    [InlineData("::", 4000, 77, "myserver", false, false, true, 85, false, PortSafetyLevel.Unknown, true)]
    [InlineData("127.0.0.1", 4000, 77, "node", true, false, false, 90, false, PortSafetyLevel.Blocked, false)] // system account
    [InlineData("127.0.0.1", 4000, 77, "node", false, true, false, 90, false, PortSafetyLevel.Blocked, false)] // service
    [InlineData("127.0.0.1", 5985, 77, "node", false, false, true, 90, false, PortSafetyLevel.Blocked, false)] // WinRM port
    public void Noise_safety_and_filter_decide_which_listeners_become_apps(
        string address, int portNumber, int processId, string processName, bool systemAccount, bool service,
        bool interactive, int score, bool noise, PortSafetyLevel safety, bool included)
    {
        var process = new ProcessMetadata
        {
            ProcessId = processId, ProcessName = processName, IsSystemAccount = systemAccount,
            IsServiceProcess = service, IsUserInteractiveProcess = interactive
        };
        var port = new ListeningPortInfo { Port = portNumber, Address = IPAddress.Parse(address), Process = process };
        var noisePolicy = new DiscoveryNoisePolicy(ownProcessId: 99);
        var assessment = new DefaultPortSafetyPolicy(noisePolicy).Assess(port, process);
        var probe = new HttpProbeResult { IsHttp = true, IsShareable = true, Confidence = new AppConfidenceScore { Value = score } };

        Assert.Equal(noise, noisePolicy.IsNoise(port));
        Assert.Equal(safety, assessment.Level);
        Assert.Equal(included, !noise && new AppFilter(noisePolicy, new DiscoveryBudgetPolicy()).ShouldInclude(probe, process, assessment));
    }

    [Fact]
    public void Merge_keeps_one_app_per_origin_preferring_the_one_whose_share_url_names_its_port()
    {
        (LocalApp, HttpProbeResult) Entry(int port, string shareUrl, string? fingerprint) =>
            (new LocalApp { Port = port, ShareUrl = shareUrl, Fingerprint = fingerprint, Name = $"app {port}" },
             new HttpProbeResult { Confidence = new AppConfidenceScore { Value = 85 } });

        var merged = new AppMergeService().Deduplicate(
        [
            Entry(5000, "https://127.0.0.1:5001", "shop"),
            Entry(5001, "https://127.0.0.1:5001", "shop"),
            Entry(5173, "http://127.0.0.1:5173", "vite-app"),
            Entry(5174, "http://127.0.0.1:5174", "vite-app")
        ]);

        // Same-key apps on other origins stay for the list to group; their key is the fingerprint.
        Assert.Equal([5001, 5173, 5174], merged.Select(app => app.Port).Order());
        Assert.Equal("fingerprint:vite-app", LocalAppIdentity.GetStableKey(merged.Single(app => app.Port == 5174)));
        Assert.Equal("port:8080", LocalAppIdentity.GetStableKey(new LocalApp { Port = 8080 }));
    }

    [Theory]
    [InlineData("/login", "http://127.0.0.1:5000/", "http://127.0.0.1:5000/")]
    [InlineData("https://localhost:5001/app", "http://127.0.0.1:5000/", "https://localhost:5001/")]
    [InlineData("http://[::1]:8080", null, "http://[::1]:8080/")]
    [InlineData("https://example.com/", "http://127.0.0.1:5000/", null)]
    [InlineData("/login", null, null)]
    public void Redirects_count_as_local_only_for_local_hosts_and_relative_ones_resolve_against_the_probe(
        string location, string? probeUrl, string? expectedOrigin)
    {
        var local = LocalAppIdentity.TryGetLocalHttpRedirectOrigin(location, probeUrl, out var origin);

        Assert.Equal(expectedOrigin is not null, local);
        Assert.Equal(expectedOrigin, origin?.AbsoluteUri);
    }

    [Theory]
    [InlineData("text/html", "<html><head><title>Shop Admin</title><script type=\"module\" src=\"/@vite/client\"></script></head></html>", null, "Vite", 90, false)]
    [InlineData("text/html", "<html><head><title>Shop Admin</title></head><body>x</body></html>", null, null, 85, false)]
    [InlineData("text/html", "<html><head><title>Document</title></head><body>x</body></html>", null, null, 55, false)]
    [InlineData("application/json", "{\"openapi\":\"3.0.1\",\"info\":{}}", null, "OpenApi", 95, true)]
    [InlineData("application/json", "{\"status\":\"ok\"}", "Kestrel", "AspNet", 80, true)]
    [InlineData("text/html", "<html><title>Lorne proxy</title><div class=\"lornera-proxy-default\"></div></html>", null, null, 0, false)]
    public void Fingerprints_emit_the_signals_the_scorer_and_classifier_read(
        string contentType, string body, string? server, string? signal, int score, bool isApi)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (server is not null)
        {
            headers["server"] = server;
        }

        var probe = new HttpProbeResult
        {
            IsHttp = true, IsShareable = true, StatusCode = 200, ContentType = contentType, BodySnippet = body, Headers = headers
        };
        new HttpProbeFingerprintService().Apply(probe);

        if (signal is not null)
        {
            Assert.Contains(signal, probe.Signals);
        }

        Assert.Equal(score, new AppConfidenceScorer().Score(probe).Value);
        Assert.Equal(isApi, new ApiProbeClassifier().IsApi(probe));
    }

    [Theory]
    [InlineData(null, "ResponseEnded", null, true)]
    [InlineData(null, "ConnectionError", null, false)]
    [InlineData(400, null, "The plain HTTP request was sent to HTTPS port", true)]
    [InlineData(400, null, "Bad request", false)]
    public void Https_is_tried_only_when_plain_http_looks_like_it_hit_a_tls_port(
        int? status, string? failure, string? body, bool expected)
    {
        var probe = new HttpProbeResult
        {
            Scheme = "http", IsHttp = status is not null, StatusCode = status, FailureReason = failure, BodySnippet = body
        };

        Assert.Equal(expected, new HttpsFallbackPolicy().ShouldTryHttps(probe));
    }

    [Fact]
    public async Task Published_ports_are_remembered_newest_first_across_restarts()
    {
        var appData = new AppRefreshServiceTests.TempAppData();
        var history = new PublishedPortHistoryService(new JsonPublishedPortHistoryStore(appData));
        await history.RecordPublishedPortAsync(3000);
        await history.RecordPublishedPortAsync(5173);
        await history.RecordPublishedPortAsync(3000);

        var reloaded = await new JsonPublishedPortHistoryStore(appData).LoadAsync();

        Assert.Equal([3000, 5173], reloaded);
        Directory.Delete(appData.GetAppDataDirectory(), recursive: true);
    }

    private sealed class FakeProcFileSystem : ILinuxProcFileSystem
    {
        public Dictionary<string, string> Files { get; } = [];

        public Dictionary<string, string> Links { get; } = [];

        public bool DirectoryExists(string path) => Files.Keys.Concat(Links.Keys).Any(key => key.StartsWith(path + "/"));

        public string[] ReadAllLines(string path) =>
            Files.TryGetValue(path, out var text) ? text.Split('\n') : throw new FileNotFoundException(path);

        public string TryReadAllText(string path) => Files.GetValueOrDefault(path, string.Empty);

        public string TryReadLinkTarget(string path) => Links.GetValueOrDefault(path, string.Empty);

        public IEnumerable<string> EnumerateDirectories(string path) =>
            Links.Keys.Where(key => key.StartsWith(path + "/")).Select(key => string.Join('/', key.Split('/').Take(3))).Distinct();

        public IEnumerable<string> EnumerateFileSystemEntries(string path) =>
            Links.Keys.Where(key => key.StartsWith(path + "/"));
    }
}
