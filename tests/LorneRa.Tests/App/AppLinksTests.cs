/*
 * Drives app rows from AppItemViewModelFactory through AppLinkService, PublicLinkSessionService
 * and TunnelService, and checks each row's state, the three info sheets and the toast host after
 * toggles. A single Edge instance implements nearly every collaborator interface and records what
 * the services do: starts, published ports, clipboard text, and the scheduled expiry policy and
 * callback. FakeCloudflared reads Edge.StartFailure to choose between a quick link and a faulted
 * start. Each test sets Edge state first, then runs row commands, then asserts. DisposeAsync tears
 * down rows, tunnels and the proxy in that order.
 */
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Notifications;
using LorneRa.App.Services.AppLinks;
using LorneRa.App.Services.Notifications;
using LorneRa.App.Services.ViewModels;
using LorneRa.App.ViewModels;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Tunnel;
using LorneRa.Hosting.Services.Setup;
using LorneRa.Hosting.Services.Sharing;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.App;

/// <summary>
/// The app rows over the real link service, quick-link sessions, Core TunnelService and its proxy;
/// only cloudflared (the tunnel process), the dialogs and the UI thread are stand-ins.
/// </summary>
public sealed class AppLinksTests : IAsyncDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this Edge, and every counter and stored state
    /// on it, starts fresh per test.
    /// </summary>
    private readonly Edge _edge = new();
    private readonly TunnelProxyService _proxy = new();
    private readonly TunnelService _tunnels;
    private readonly AppItemViewModelFactory _rows;
    private readonly List<AppItemViewModel> _created = [];

    public AppLinksTests()
    {
        // The process factory builds a new FakeCloudflared for each process the service asks for,
        // and all of them report to the same Edge, so CloudflaredStarts counts every attempt
        // across the test.
        _tunnels = new TunnelService(
            _edge,
            _edge,
            () => new FakeCloudflared(_edge),
            _proxy,
            _edge,
            new TunnelStartSerializer(),
            new TunnelRateLimitService(_edge, TimeProvider.System),
            new TunnelStartFailureClassifier(),
            NullLogger<TunnelService>.Instance);
        var toasts = new ToastService(Toasts, _edge);
        // The tests below show the routing: a 429 quick-tunnel failure opens RateLimitSheet, a
        // TunnelStartException opens TunnelErrorSheet, the fourth link opens TunnelLimitSheet, and
        // any other exception becomes an error toast.
        var presenter = new AppLinkStartErrorPresenter(
            new CloudflareRateLimitInfoService(RateLimitSheet, _edge),
            new CloudflareTunnelErrorInfoService(TunnelErrorSheet, _edge),
            new TunnelLimitInfoService(TunnelLimitSheet, _edge),
            toasts);
        // The same gate instance goes to both the link service and the row factory, so rows and
        // starts share it.
        var gate = new AppLinkStartGate();
        var links = new AppLinkService(
            gate,
            new CloudflareSetupService(_edge),
            new PublicLinkSessionService(_tunnels, [_tunnels]),
            _edge,
            new AppPublishSessionSettingsStore(),
            _edge,
            _edge,
            _edge,
            () => _edge,
            _edge,
            _edge,
            presenter,
            _edge,
            _edge,
            _edge,
            toasts,
            _edge,
            _edge);
        _rows = new AppItemViewModelFactory(links, gate, new PublicLinkTrafficStatsService(TimeProvider.System), _edge);
    }

    private CloudflareRateLimitInfoViewModel RateLimitSheet { get; } = new();

    private CloudflareTunnelErrorInfoViewModel TunnelErrorSheet { get; } = new();

    private TunnelLimitInfoViewModel TunnelLimitSheet { get; } = new();

    // Toasts stay on screen for the whole test.
    private ToastHostViewModel Toasts { get; } = new(_ => new TaskCompletionSource().Task);

    [Fact]
    public async Task DiscoveredAppBecomesARowThatGoesLiveWithItsLinkAndOfflineAgain()
    {
        var row = Row("Vite", 5173);
        var list = new AppListViewModel([row]);

        Assert.Same(row, Assert.Single(list.Apps));
        // The stable key is built from the port alone, so 5173 gives "port:5173".
        Assert.Equal(("Vite", 5173, "port:5173"), (row.Name, row.Port, row.StableKey));
        Assert.Equal(("Offline", "Start"), (row.StatusText, row.ToggleLabel));

        await row.ToggleCommand.ExecuteAsync(null);

        Assert.True(row.IsLive);
        Assert.Equal("https://app-5173.trycloudflare.com", row.PublicUrl);
        Assert.Equal(("Live", "Stop"), (row.StatusText, row.ToggleLabel));
        // Edge counts a start only when RecordSuccessfulPublicLinkStart is called, and records the
        // port only through RecordPublishedPortAsync.
        Assert.Equal(1, _edge.PublicLinkStarts);
        Assert.Contains(5173, _edge.PublishedPorts);
        Assert.True(Assert.Single(await _tunnels.GetActiveTunnelsAsync()).IsShareActive);

        await row.CopyLinkCommand.ExecuteAsync(null);
        Assert.Equal(row.PublicUrl, _edge.Clipboard);

        await row.ToggleCommand.ExecuteAsync(null);

        Assert.False(row.IsLive);
        Assert.Equal(string.Empty, row.PublicUrl);
        Assert.DoesNotContain(await _tunnels.GetActiveTunnelsAsync(), tunnel => tunnel.IsShareActive);
    }

    [Fact]
    public async Task RateLimitedStartOpensTheRateLimitSheetAndLaterStartsWaitWithoutCloudflared()
    {
        _edge.StartFailure = new InvalidOperationException(
            "ERR Error unmarshaling QuickTunnel response: error code: 1015 status_code=\"429 Too Many Requests\"");
        var row = Row("Api", 8080);

        await row.ToggleCommand.ExecuteAsync(null);

        Assert.False(row.IsLive);
        Assert.True(RateLimitSheet.IsVisible);
        Assert.Equal("Try again in about 60 minutes.", RateLimitSheet.RetryText);
        Assert.Equal(1, _edge.CloudflaredStarts);

        RateLimitSheet.CloseCommand.Execute(null);
        _edge.StartFailure = null;
        // With StartFailure cleared, any start that reached FakeCloudflared would succeed. The
        // count staying at 1 therefore shows the second start is stopped before any process
        // starts, and the sheet is shown again.
        await row.ToggleCommand.ExecuteAsync(null);

        Assert.False(row.IsLive);
        Assert.True(RateLimitSheet.IsVisible);
        Assert.Equal(1, _edge.CloudflaredStarts);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedStartShowsTheTunnelErrorSheetOrAnErrorToast(bool classified)
    {
        // The classified case passes a TunnelStartException that carries a classification. The
        // other case passes a plain IOException, which has nothing to classify.
        _edge.StartFailure = classified
            ? new TunnelStartException(
                new TunnelStartFailureClassification
                {
                    Reason = TunnelStartFailureReason.CloudflareServiceError,
                    CloudflareErrorCode = "1033",
                    HttpStatusCode = 530,
                    HttpStatusText = "Origin Unreachable"
                },
                "Cloudflare could not create the quick tunnel.")
            : new IOException("cloudflared could not be started.");
        var row = Row("Api", 8080);

        await row.ToggleCommand.ExecuteAsync(null);

        Assert.False(row.IsLive);
        Assert.Equal(classified, TunnelErrorSheet.IsVisible);
        // The expected details are built from the classification: code 1033, status 530 and its
        // text give "Error 1033 · HTTP 530 Origin Unreachable".
        Assert.Equal(classified ? "Error 1033 · HTTP 530 Origin Unreachable" : string.Empty, TunnelErrorSheet.DetailsText);
        Assert.Equal(!classified, Toasts.IsVisible && Toasts.IsError);
        Assert.False(RateLimitSheet.IsVisible);
    }

    [Fact]
    public async Task FourthStartOpensTheThreeLinkLimitSheet()
    {
        // The rows use ports 5001 through 5004. The first three go live, so the fourth start meets
        // the three-link limit.
        var rows = Enumerable.Range(5001, 4)
            .Select(port => Row($"App {port}", port))
            .ToArray();

        foreach (var row in rows)
        {
            await row.ToggleCommand.ExecuteAsync(null);
        }

        Assert.Equal(new[] { true, true, true, false }, rows.Select(row => row.IsLive));
        Assert.True(TunnelLimitSheet.IsVisible);

        TunnelLimitSheet.CloseTunnelLimitInfoCommand.Execute(null);
        Assert.False(TunnelLimitSheet.IsVisible);
    }

    [Fact]
    public async Task LinkWithALifetimeStopsWhenItEnds()
    {
        var row = Row("Docs", 4000);
        // Lifetime must be set before EditExpiryCommand runs, because Edge's lifetime dialog
        // answers with whatever Lifetime holds at that moment.
        _edge.Lifetime = LinkLifetimeSettings.Create(true, LinkLifetimePresetKind.OneHour, 0, 0, 0);
        await row.EditExpiryCommand.ExecuteAsync(null);
        Assert.True(row.HasExpiry);

        await row.ToggleCommand.ExecuteAsync(null);
        Assert.True(row.IsLive);
        // Edge.Schedule keeps the policy and callback but returns no lease, so nothing expires
        // until the test calls the callback.
        Assert.Equal(TimeSpan.FromHours(1), _edge.ScheduledPolicy?.Duration);

        // The stop runs on after the scheduler's callback returns; the row follows when it is done.
        await _edge.ExpireAsync!(CancellationToken.None);
        // The loop polls at most 500 times with 20 ms waits, about 10 seconds in all, before the
        // assertions run.
        for (var wait = 0; row.IsLive && wait < 500; wait++)
        {
            await Task.Delay(20);
        }

        Assert.False(row.IsLive);
        Assert.Equal(("Link expired", ToastKind.Info), (Toasts.Title, Toasts.Kind));
        Assert.DoesNotContain(await _tunnels.GetActiveTunnelsAsync(), tunnel => tunnel.IsShareActive);
        // HasExpiry stays true after the link ends, so the lifetime setting outlives the expiry.
        Assert.True(row.HasExpiry);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing a row ends its traffic refresh, as when its app leaves the list.
        _created.ForEach(row => row.Dispose());
        // Stopping all tunnels clears links a test left live, such as the three in
        // FourthStartOpensTheThreeLinkLimitSheet.
        await _tunnels.StopAllAsync();
        _proxy.Dispose();
    }

    private AppItemViewModel Row(string name, int port)
    {
        // Each row is built from a LocalApp with only a name and port set, and is tracked so
        // DisposeAsync can dispose it.
        var row = _rows.Create(new LocalApp { Name = name, Port = port });
        _created.Add(row);
        return row;
    }

    /// <summary>
    /// cloudflared: answers every start with a quick link for the port, or fails with StartFailure.
    /// </summary>
    private sealed class FakeCloudflared(Edge edge) : ITunnelProcess
    {
        public Task<TunnelResult> StartAsync(string binaryPath, TunnelRequest request)
        {
            edge.CloudflaredStarts++;
            // A failure comes back as a faulted task rather than a synchronous throw, so it
            // surfaces when the caller awaits the result. The increment above runs in both cases.
            return edge.StartFailure is { } failure
                ? Task.FromException<TunnelResult>(failure)
                : Task.FromResult(new TunnelResult { Port = request.Port, PublicUrl = $"https://app-{request.Port}.trycloudflare.com" });
        }

        public Task StopAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Everything around the tested path: an installed binary, an in-memory rate-limit store, the
    /// dialogs (the lifetime dialog answers with Lifetime), a capturing expiry scheduler, the
    /// clipboard and a UI thread that runs posted work in order.
    /// </summary>
    private sealed class Edge :
        ITunnelBinaryManager, ITunnelProcessCleaner, IPublicUrlReadinessProbe, ITunnelRateLimitStore,
        ICustomUrlViewService, IPasswordProtectionViewService, ILinkLifetimeViewService,
        IPublicLinkExpirationScheduler, IPublicLinkVerificationController, IPublicLinkInfoService,
        IQrCodeViewService, IReviewPromptService, IClipboardService, IBrowserService, IUiDispatcher,
        IPublishedPortHistoryService
    {
        /// <summary>
        /// Rate-limit state lives only in memory: SaveAsync replaces it whole, and LoadAsync
        /// returns that same object.
        /// </summary>
        private TunnelRateLimitState _rateLimit = new();

        public Exception? StartFailure { get; set; }

        public int CloudflaredStarts { get; set; }

        public int PublicLinkStarts { get; private set; }

        public LinkLifetimeSettings Lifetime { get; set; } = LinkLifetimeSettings.Disabled;

        public PublicLinkExpirationPolicy? ScheduledPolicy { get; private set; }

        public Func<CancellationToken, Task>? ExpireAsync { get; private set; }

        public string? Clipboard { get; private set; }

        /// <summary>
        /// The path points to this test assembly, a file that exists on disk. EnsureBinaryAsync
        /// hands it back without any download.
        /// </summary>
        public string BinaryPath { get; } = typeof(Edge).Assembly.Location;

        public Task<string> EnsureBinaryAsync(IProgress<TunnelBinarySetupProgress>? progress = null) => Task.FromResult(BinaryPath);

        public Task StopByBinaryPathAsync(string binaryPath) => Task.CompletedTask;

        public Task WaitUntilReadyAsync(string publicUrl, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<TunnelRateLimitState> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_rateLimit);

        public Task SaveAsync(TunnelRateLimitState state, CancellationToken cancellationToken = default)
        {
            _rateLimit = state;
            return Task.CompletedTask;
        }

        public Task<CustomUrlResult> ShowAsync(CustomUrlRequest request) => Task.FromResult(new CustomUrlResult());

        public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection) => Task.CompletedTask;

        public Task StopAsync(int port) => Task.CompletedTask;

        public Task<PasswordProtectionResult> ShowAsync(PasswordProtectionRequest request) => Task.FromResult<PasswordProtectionResult>(null!);

        public Task<LinkLifetimeResult> ShowAsync(LinkLifetimeRequest request) => Task.FromResult(new LinkLifetimeResult(Lifetime));

        public IPublicLinkExpirationLease? Schedule(PublicLinkExpirationPolicy policy, Func<CancellationToken, Task> expireAsync)
        {
            ScheduledPolicy = policy;
            ExpireAsync = expireAsync;
            // Returning no lease means the services get nothing to cancel the scheduled expiry
            // with.
            return null;
        }

        public void Start(PublicLinkVerificationRequest request)
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }

        public void Show(PublicLinkInfoRequest request)
        {
        }

        public void Show(QrCodeRequest request)
        {
        }

        public void Hide(string publicUrl)
        {
        }

        public void RecordAppUsage()
        {
        }

        public void RecordSuccessfulPublicLinkStart() => PublicLinkStarts++;

        public void ShowPromptIfEligible()
        {
        }

        public Task CopyAsync(string text)
        {
            Clipboard = text;
            return Task.CompletedTask;
        }

        public Task<string> GetTextAsync() => Task.FromResult(Clipboard ?? string.Empty);

        public Task OpenAsync(string url) => Task.CompletedTask;

        /// <summary>
        /// Runs the work at once, as the UI thread would when nothing else is queued.
        /// </summary>
        public void Post(Action action) => action();

        public HashSet<int> PublishedPorts { get; } = [];

        /// <summary>
        /// The live HashSet itself is returned, not a copy, so ports added later are visible
        /// through the result.
        /// </summary>
        public Task<IReadOnlySet<int>> GetPublishedPortsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlySet<int>>(PublishedPorts);

        public Task RecordPublishedPortAsync(int port, CancellationToken cancellationToken = default)
        {
            PublishedPorts.Add(port);
            return Task.CompletedTask;
        }
    }
}
