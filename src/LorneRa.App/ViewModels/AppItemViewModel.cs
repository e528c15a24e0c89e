using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.App.ViewModels;

/// <summary>
/// One row of the app list. Offline it offers start, the publish mode, password and lifetime;
/// live it shows the link with copy, open, QR code and stop, the password and lifetime indicators,
/// the readiness check and the link's traffic. The link itself is kept by IAppLinkService, and the
/// row reads it back after each action and whenever the service reports a change.
/// </summary>
public partial class AppItemViewModel : ViewModelBase, IDisposable
{
    private static readonly TimeSpan CopyConfirmationDuration = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan TrafficRefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IAppLinkService _linkService;
    private readonly IAppLinkStartGate _startGate;
    private readonly IPublicLinkTrafficStatsService _trafficStatsService;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly Func<TimeSpan, Task> _delayAsync;
    private LocalApp _app;
    private int _livePort;
    private DateTimeOffset? _expiresAtUtc;
    private CancellationTokenSource? _trafficRefresh;
    private int _copyVersion;
    private bool _isDisposed;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleLabel))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyPropertyChangedFor(nameof(ExpiryToolTip))]
    private bool _isLive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRandomMode))]
    [NotifyPropertyChangedFor(nameof(IsCustomMode))]
    private AppPublishMode _publishMode;

    [ObservableProperty]
    private string _publicUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessKeyToolTip))]
    private bool _hasAccessKey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpiryToolTip))]
    private bool _hasExpiry;

    [ObservableProperty]
    private bool _isLinkCheckPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCopyIconVisible))]
    private bool _isLinkCopied;

    [ObservableProperty]
    private string _trafficText = string.Empty;

    public AppItemViewModel(
        LocalApp app,
        IAppLinkService linkService,
        IAppLinkStartGate startGate,
        IPublicLinkTrafficStatsService trafficStatsService,
        IUiDispatcher uiDispatcher,
        Func<TimeSpan, Task>? delayAsync = null)
    {
        _app = app;
        _linkService = linkService;
        _startGate = startGate;
        _trafficStatsService = trafficStatsService;
        _uiDispatcher = uiDispatcher;
        // Tests can pass a delay function. Otherwise real time is used.
        _delayAsync = delayAsync ?? Task.Delay;
        StableKey = LocalAppIdentity.GetStableKey(app);
        _name = app.Name;
        _port = app.Port;

        ToggleCommand = new AsyncRelayCommand(ToggleAsync);
        SelectRandomModeCommand = new RelayCommand(() => PublishMode = AppPublishMode.RandomUrl);
        SelectCustomModeCommand = new RelayCommand(() => PublishMode = AppPublishMode.CustomUrl);
        EditAccessKeyCommand = new AsyncRelayCommand(EditAccessKeyAsync);
        EditExpiryCommand = new AsyncRelayCommand(EditExpiryAsync);
        OpenLocalCommand = new AsyncRelayCommand(() => _linkService.OpenAsync(_app.ShareUrl));
        CopyLinkCommand = new AsyncRelayCommand(CopyLinkAsync);
        OpenLinkCommand = new AsyncRelayCommand(() => _linkService.OpenAsync(PublicUrl));
        ShowQrCodeCommand = new RelayCommand(() => _linkService.ShowQrCode(_app, PublicUrl));
        ShowLinkInfoCommand = new RelayCommand(() => _linkService.ShowLinkInfo(PublicUrl));

        _linkService.LinkChanged += OnLinkChanged;
        _startGate.StateChanged += OnStartGateStateChanged;
        // A link may already be live for this app, e.g. when its row is built again.
        RefreshFromService();
    }

    /// <summary>
    /// LocalAppIdentity's key: it stays the same while the app keeps its fingerprint, even when
    /// its port changes.
    /// </summary>
    public string StableKey { get; }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// While another app's link is starting, an offline row waits; a live row can still be
    /// stopped.
    /// </summary>
    public bool CanInteract => !IsBusy && (IsLive || !_startGate.IsStartInProgress);

    public bool IsRandomMode => PublishMode == AppPublishMode.RandomUrl;

    public bool IsCustomMode => PublishMode == AppPublishMode.CustomUrl;

    public string ToggleLabel => IsLive ? "Stop" : "Start";

    public string StatusText => IsLive ? "Live" : "Offline";

    public string AccessKeyToolTip => HasAccessKey ? "Password protected" : "Password protection";

    /// <summary>
    /// A live link with a lifetime tells when it ends, in local time.
    /// </summary>
    public string ExpiryToolTip => IsLive && _expiresAtUtc is DateTimeOffset expiresAtUtc
        ? $"Link expires at {expiresAtUtc.ToLocalTime():HH:mm}"
        : HasExpiry ? "Link lifetime set" : "Link lifetime";

    public bool IsCopyIconVisible => !IsLinkCopied;

    public IAsyncRelayCommand ToggleCommand { get; }

    public IRelayCommand SelectRandomModeCommand { get; }

    public IRelayCommand SelectCustomModeCommand { get; }

    public IAsyncRelayCommand EditAccessKeyCommand { get; }

    public IAsyncRelayCommand EditExpiryCommand { get; }

    public IAsyncRelayCommand OpenLocalCommand { get; }

    public IAsyncRelayCommand CopyLinkCommand { get; }

    public IAsyncRelayCommand OpenLinkCommand { get; }

    public IRelayCommand ShowQrCodeCommand { get; }

    public IRelayCommand ShowLinkInfoCommand { get; }

    /// <summary>
    /// Takes a newer snapshot of the same app; a live link keeps running on the port it started on.
    /// </summary>
    public void UpdateFrom(LocalApp app)
    {
        _app = app;
        Name = app.Name;
        Port = app.Port;
    }

    /// <summary>
    /// Called when the app left the list: the row stops listening, and the service stops the
    /// app's link, if any, and drops its publish settings.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _linkService.LinkChanged -= OnLinkChanged;
        _startGate.StateChanged -= OnStartGateStateChanged;
        StopTrafficRefresh();
        _linkService.Forget(_app);
    }

    private async Task ToggleAsync()
    {
        IsBusy = true;
        try
        {
            if (IsLive)
            {
                await _linkService.StopAsync(_app);
            }
            else
            {
                await _linkService.StartAsync(_app, PublishMode);
            }
        }
        finally
        {
            IsBusy = false;
            RefreshFromService();
        }
    }

    private async Task EditAccessKeyAsync()
    {
        await _linkService.EditPasswordProtectionAsync(_app);
        RefreshFromService();
    }

    private async Task EditExpiryAsync()
    {
        await _linkService.EditLinkLifetimeAsync(_app);
        RefreshFromService();
    }

    /// <summary>
    /// The check mark replaces the copy icon for a moment; a newer copy restarts the moment.
    /// </summary>
    private async Task CopyLinkAsync()
    {
        if (!await _linkService.CopyLinkAsync(PublicUrl))
        {
            return;
        }

        var version = ++_copyVersion;
        IsLinkCopied = true;
        await _delayAsync(CopyConfirmationDuration);
        if (version == _copyVersion)
        {
            IsLinkCopied = false;
        }
    }

    private void OnLinkChanged(string stableKey)
    {
        if (stableKey == StableKey)
        {
            RefreshFromService();
        }
    }

    private void OnStartGateStateChanged(object? sender, EventArgs args)
    {
        // The gate may change on another thread when a start ends there.
        _uiDispatcher.Post(() => OnPropertyChanged(nameof(CanInteract)));
    }

    private void RefreshFromService()
    {
        if (_isDisposed)
        {
            return;
        }

        var settings = _linkService.GetSettings(StableKey);
        HasAccessKey = settings.PasswordProtection.IsEnabled;
        HasExpiry = settings.LinkLifetime.IsEnabled;

        var link = _linkService.GetLink(StableKey);
        if (link is null && IsLive)
        {
            // The link's visitors are counted per port; a later link there starts from zero.
            _trafficStatsService.Reset(_livePort);
        }

        _livePort = link?.Port ?? 0;
        _expiresAtUtc = link?.ExpiresAtUtc;
        PublicUrl = link?.PublicUrl ?? string.Empty;
        IsLinkCheckPending = link?.IsCheckPending == true;
        IsLive = link is not null;
        OnPropertyChanged(nameof(ExpiryToolTip));

        if (IsLive)
        {
            StartTrafficRefresh();
        }
        else
        {
            StopTrafficRefresh();
        }
    }

    private void StartTrafficRefresh()
    {
        if (_trafficRefresh is not null)
        {
            return;
        }

        _trafficRefresh = new CancellationTokenSource();
        _ = RefreshTrafficAsync(_livePort, _trafficRefresh.Token);
    }

    private void StopTrafficRefresh()
    {
        _trafficRefresh?.Cancel();
        _trafficRefresh?.Dispose();
        _trafficRefresh = null;
        TrafficText = string.Empty;
    }

    private async Task RefreshTrafficAsync(int port, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var snapshot = _trafficStatsService.GetSnapshot(port);
                var text = FormatTraffic(snapshot.UniqueVisitorCount, snapshot.RequestCount);
                _uiDispatcher.Post(() =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        TrafficText = text;
                    }
                });
                await Task.Delay(TrafficRefreshInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string FormatTraffic(int visitors, long requests)
    {
        if (requests == 0)
        {
            return "No visitors yet";
        }

        return $"{visitors} {(visitors == 1 ? "visitor" : "visitors")} · {requests} {(requests == 1 ? "request" : "requests")}";
    }
}
