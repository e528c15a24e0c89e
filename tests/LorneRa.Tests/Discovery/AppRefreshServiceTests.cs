using System.Net;
using System.Net.Sockets;
using System.Text;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Services.Discovery;
using LorneRa.Core.Services.Discovery.Linux;
using LorneRa.Core.Services.Refresh;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Discovery;

public sealed class AppRefreshServiceTests
{
    [Fact]
    public async Task Lists_a_local_web_app_by_its_title_and_drops_it_once_it_stops()
    {
        var port = GetFreeLoopbackPort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync(listener, "<!doctype html><html><head><title>Lorne Test Board</title></head><body>hi</body></html>");

        var tunnels = new RecordingTunnelLifecycle();
        var service = CreateRefreshService(tunnels);
        IReadOnlyList<LocalApp> latest = [];
        // AppsUpdated is raised from the refresh loop, so the latest list is handed over with
        // volatile writes and reads.
        service.AppsUpdated += apps => Volatile.Write(ref latest, apps);
        await service.StartAsync();
        try
        {
            var app = await WaitForAsync(() => Volatile.Read(ref latest).FirstOrDefault(candidate => candidate.Port == port));
            Assert.Equal("Lorne Test Board", app.Name);
            Assert.Equal($"http://127.0.0.1:{port}", app.ShareUrl);
            // The tunnel lifecycle must also receive a list containing the app, not just the UI
            // event.
            await WaitForAsync(() => tunnels.Last?.Any(candidate => candidate.Port == port) == true ? "reconciled" : null);

            // Once the port stops listening, the app must leave both the app list and the next
            // reconcile.
            listener.Close();
            await WaitForAsync(() => Volatile.Read(ref latest).All(candidate => candidate.Port != port) ? "gone" : null);
            await WaitForAsync(() => tunnels.Last?.All(candidate => candidate.Port != port) == true ? "reconciled" : null);
        }
        finally
        {
            await service.StopAsync();
            listener.Close();
        }
    }

    private static AppRefreshService CreateRefreshService(ITunnelLifecycleService tunnels)
    {
        var budget = new DiscoveryBudgetPolicy();
        // The web app runs inside this test process, which the policy would drop as the app's own.
        var noise = new DiscoveryNoisePolicy(ownProcessId: -1);
        // Linux uses its own port and process readers. Elsewhere, ports come from
        // IPGlobalProperties and no process data is read.
        IListeningPortProvider ports = OperatingSystem.IsLinux()
            ? new LinuxListeningPortProvider(NullLogger<LinuxListeningPortProvider>.Instance)
            : new IpGlobalPropertiesListeningPortProvider();
        IProcessMetadataProvider processes = OperatingSystem.IsLinux()
            ? new LinuxProcessMetadataProvider(NullLogger<LinuxProcessMetadataProvider>.Instance)
            : new NoOpProcessMetadataProvider();
        var scanner = new PortScannerFactory(ports, new ListeningPortEnricher(processes), NullLogger<PortScannerFactory>.Instance).Create();
        var transport = new HttpProbeTransport();
        var probe = new HttpProbeService(transport, new HttpProbeFingerprintService(), new HttpsFallbackPolicy(), budget);
        var discovery = new AppDiscoveryService(
            new LocalEndpointProbeService(probe, budget),
            probe,
            new ApiDiscoveryService(probe, new ApiProbeClassifier(), new ApiProbePathPolicy(budget), NullLogger<ApiDiscoveryService>.Instance),
            new AppConfidenceScorer(),
            noise,
            new DefaultPortSafetyPolicy(noise),
            new AppFilter(noise, budget),
            budget,
            NullLogger<AppDiscoveryService>.Instance);
        // Each call gets a fresh history folder, so ports published in other runs do not affect
        // the result.
        var history = new PublishedPortHistoryService(new JsonPublishedPortHistoryStore(new TempAppData()));
        return new AppRefreshService(
            scanner, discovery, new PortPrioritizer(), history, new LocalAppNormalizer(), new AppMergeService(),
            new DiscoveredAppVisibilityPolicy(budget), tunnels, budget, TimeProvider.System,
            NullLogger<AppRefreshService>.Instance);
    }

    private static async Task ServeAsync(HttpListener listener, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Polls every 100 ms for up to 30 s and returns the first non-null value. The probes return
    /// marker strings because T must be a class.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> probe)
        where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value)
            {
                return value;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The app list did not reach the expected state.");
    }

    /// <summary>
    /// Disposing the listener frees the port before HttpListener binds it.
    /// </summary>
    private static int GetFreeLoopbackPort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private sealed class RecordingTunnelLifecycle : ITunnelLifecycleService
    {
        private readonly List<IReadOnlyList<LocalApp>> _snapshots = [];

        public IReadOnlyList<LocalApp>? Last
        {
            get
            {
                // ReconcileAsync is called from the refresh loop while the test reads Last, so
                // both sides lock.
                lock (_snapshots)
                {
                    return _snapshots.LastOrDefault();
                }
            }
        }

        public Task ReconcileAsync(IReadOnlyList<LocalApp> discoveredApps)
        {
            lock (_snapshots)
            {
                _snapshots.Add(discoveredApps);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A separate helper from the App one: each instance picks a new folder name but does not
    /// create it.
    /// </summary>
    internal sealed class TempAppData : LorneRa.Core.Interfaces.Storage.IAppDataPathProvider
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "lornera-tests-" + Guid.NewGuid().ToString("N"));

        public string GetAppDataDirectory() => _directory;
    }
}
