using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Icons;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Interfaces.ViewModels;
using LorneRa.Core.Interfaces.Refresh;
using LorneRa.Core.Models.Discovery;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Preferences;
using LorneRa.App.ViewModels.CustomUrls;

namespace LorneRa.App.ViewModels;

// Root view model for the tray window content, app list, and modal overlays.
public class MainViewModel : ViewModelBase
{
    // Runs app discovery and publishes app snapshots.
    private readonly IAppRefreshService _appRefreshService;

    // Creates stable app row view models from native snapshots.
    private readonly IAppItemViewModelFactory _appItemFactory;

    // Dispatches service updates back to the Avalonia UI thread.
    private readonly IUiDispatcher _uiDispatcher;

    // Provides the active app-icon artwork and the live-app badge.
    private readonly IAppIconService _appIconService;

    // Remembers user UI preferences across app restarts.
    private readonly IAppUserPreferenceService _userPreferenceService;

    // Evaluates and displays store review prompts during app usage.
    private readonly IReviewPromptService _reviewPromptService;

    // Tracks whether the startup diagnostic passed before normal app discovery starts.
    private bool _startupDiagnosticsPassed;

    // Prevents duplicate app discovery subscriptions or repeated event-time startup failures.
    private bool _normalStartupStarted;

    // Serializes startup so a responsible-use accept only resumes the normal app once.
    private readonly SemaphoreSlim _startupLock = new(1, 1);

    // Shell actions that default to no-ops until the window connects them.
    private Action _minimizeWindow = () => { };
    /// <summary>
    /// Before the window connects its actions, closing and exiting do nothing and complete
    /// immediately.
    /// </summary>
    private Func<int, Task> _closeApplication = _ => Task.CompletedTask;
    private Func<Task> _exitApplication = () => Task.CompletedTask;
    /// <summary>
    /// The chevron starts from the default placement until a placement is set.
    /// </summary>
    private TrayWindowPlacement _windowPlacement = AppUserPreferences.DefaultTrayWindowPlacement;

    // Gets the app rows currently shown in the list.
    public ObservableCollection<AppItemViewModel> Apps { get; } = new();

    // Initializes app-owned services, subscriptions, and UI commands.
    public MainViewModel(
        IAppRefreshService appRefreshService,
        IAppItemViewModelFactory appItemFactory,
        IUiDispatcher uiDispatcher,
        IAppIconService appIconService,
        IAppUserPreferenceService userPreferenceService,
        StartupDiagnosticsViewModel startupDiagnostics,
        ResponsibleUseViewModel responsibleUse,
        FirstRunSetupViewModel firstRunSetup,
        ShutdownConfirmationViewModel shutdownConfirmation,
        PublicLinkInfoViewModel publicLinkInfo,
        CloudflareRateLimitInfoViewModel cloudflareRateLimitInfo,
        CloudflareTunnelErrorInfoViewModel cloudflareTunnelErrorInfo,
        TunnelLimitInfoViewModel tunnelLimitInfo,
        QrCodeViewModel qrCode,
        PasswordProtectionViewModel passwordProtection,
        LinkLifetimeViewModel linkLifetime,
        ToastHostViewModel toastHost,
        SnakeGameViewModel snakeGame,
        CustomUrlViewModel customUrl,
        WindowPositionViewModel windowPosition,
        SettingsViewModel settings,
        StoreReviewPromptViewModel storeReviewPrompt,
        AboutViewModel about,
        FooterViewModel footer,
        IReviewPromptService reviewPromptService)
    {
        _appRefreshService = appRefreshService;
        _appItemFactory = appItemFactory;
        _uiDispatcher = uiDispatcher;
        _appIconService = appIconService;
        _userPreferenceService = userPreferenceService;
        _reviewPromptService = reviewPromptService;
        StartupDiagnostics = startupDiagnostics;
        ResponsibleUse = responsibleUse;
        FirstRunSetup = firstRunSetup;
        ShutdownConfirmation = shutdownConfirmation;
        PublicLinkInfo = publicLinkInfo;
        CloudflareRateLimitInfo = cloudflareRateLimitInfo;
        CloudflareTunnelErrorInfo = cloudflareTunnelErrorInfo;
        TunnelLimitInfo = tunnelLimitInfo;
        QrCode = qrCode;
        PasswordProtection = passwordProtection;
        LinkLifetime = linkLifetime;
        ToastHost = toastHost;
        SnakeGame = snakeGame;
        CustomUrl = customUrl;
        WindowPosition = windowPosition;
        Settings = settings;
        StoreReviewPrompt = storeReviewPrompt;
        About = about;
        Footer = footer;
        StartupDiagnostics.PropertyChanged += OnStartupDiagnosticsChanged;
        StartupDiagnostics.Passed += OnStartupDiagnosticsPassed;
        ResponsibleUse.PropertyChanged += OnResponsibleUseChanged;
        FirstRunSetup.PropertyChanged += OnFirstRunSetupChanged;
        ShutdownConfirmation.PropertyChanged += OnShutdownConfirmationChanged;
        PublicLinkInfo.PropertyChanged += OnPublicLinkInfoChanged;
        CloudflareRateLimitInfo.PropertyChanged += OnCloudflareRateLimitInfoChanged;
        CloudflareTunnelErrorInfo.PropertyChanged += OnCloudflareTunnelErrorInfoChanged;
        TunnelLimitInfo.PropertyChanged += OnTunnelLimitInfoChanged;
        QrCode.PropertyChanged += OnQrCodeChanged;
        PasswordProtection.PropertyChanged += OnPasswordProtectionChanged;
        LinkLifetime.PropertyChanged += OnLinkLifetimeChanged;
        SnakeGame.PropertyChanged += OnSnakeGameChanged;
        CustomUrl.PropertyChanged += OnCustomUrlChanged;
        WindowPosition.PropertyChanged += OnWindowPositionChanged;
        Settings.PropertyChanged += OnSettingsChanged;
        StoreReviewPrompt.PropertyChanged += OnStoreReviewPromptChanged;
        About.PropertyChanged += OnAboutChanged;
        _appRefreshService.AppsUpdated += OnAppsUpdated;
        _appIconService.CurrentChanged += OnAppIconChanged;

        MinimizeWindowCommand = new RelayCommand(() => _minimizeWindow());
        OpenAboutCommand = new RelayCommand(About.Show);
        OpenSettingsCommand = new RelayCommand(Settings.Show, CanOpenSettings);
        CloseApplicationCommand = new AsyncRelayCommand(CloseApplicationAsync);

        EmptyState = new EmptyStateViewModel();
        AppList = new AppListViewModel(Apps);
    }

    // Gets the placeholder shown when no apps are discovered.
    public EmptyStateViewModel EmptyState { get; }

    // Gets the list wrapper over the current app collection.
    public AppListViewModel AppList { get; }

    // Gets responsible-use confirmation before normal startup begins.
    public ResponsibleUseViewModel ResponsibleUse { get; }

    // Gets the first-run setup prompts that run before normal app discovery begins.
    public FirstRunSetupViewModel FirstRunSetup { get; }

    // Gets the blocking startup diagnostic shown before app discovery begins.
    public StartupDiagnosticsViewModel StartupDiagnostics { get; }

    // Selects the content shown in the central area: startup gates first, then the
    // app list or the empty state.
    public ViewModelBase CurrentContent
    {
        // Order matters: diagnostics first, then consent, then setup. Only after all gates are
        // hidden does the app list or the empty state show.
        get
        {
            if (StartupDiagnostics.IsVisible)
            {
                return StartupDiagnostics;
            }

            if (ResponsibleUse.IsVisible)
            {
                return ResponsibleUse;
            }

            if (FirstRunSetup.IsVisible)
            {
                return FirstRunSetup;
            }

            return Apps.Count > 0 ? AppList : EmptyState;
        }
    }

    // Gets the highest-priority visible overlay panel, or null when none is shown.
    public ViewModelBase? OverlayContent
    {
        // Only one overlay shows at a time. The shutdown confirmation outranks everything, and
        // About is lowest. A new panel must be added here and must forward its IsVisible change,
        // or it will never appear.
        get
        {
            if (ShutdownConfirmation.IsVisible)
            {
                return ShutdownConfirmation;
            }

            if (CloudflareRateLimitInfo.IsVisible)
            {
                return CloudflareRateLimitInfo;
            }

            if (CloudflareTunnelErrorInfo.IsVisible)
            {
                return CloudflareTunnelErrorInfo;
            }

            if (PublicLinkInfo.IsVisible)
            {
                return PublicLinkInfo;
            }

            if (TunnelLimitInfo.IsVisible)
            {
                return TunnelLimitInfo;
            }

            if (QrCode.IsVisible)
            {
                return QrCode;
            }

            if (PasswordProtection.IsVisible)
            {
                return PasswordProtection;
            }

            if (LinkLifetime.IsVisible)
            {
                return LinkLifetime;
            }

            if (SnakeGame.IsVisible)
            {
                return SnakeGame;
            }

            if (CustomUrl.IsVisible)
            {
                return CustomUrl;
            }

            if (WindowPosition.IsVisible)
            {
                return WindowPosition;
            }

            if (Settings.IsVisible)
            {
                return Settings;
            }

            if (StoreReviewPrompt.IsVisible)
            {
                return StoreReviewPrompt;
            }

            return About.IsVisible ? About : null;
        }
    }

    // Gets the active-window quit warning panel.
    public ShutdownConfirmationViewModel ShutdownConfirmation { get; }

    // Gets the public exposure confirmation panel.
    public PublicLinkInfoViewModel PublicLinkInfo { get; }

    // Gets the Cloudflare Quick Tunnel rate-limit notice panel.
    public CloudflareRateLimitInfoViewModel CloudflareRateLimitInfo { get; }

    // Gets the Cloudflare Quick Tunnel ordinary-error notice panel.
    public CloudflareTunnelErrorInfoViewModel CloudflareTunnelErrorInfo { get; }

    // Gets the public Quick Tunnel quota warning panel.
    public TunnelLimitInfoViewModel TunnelLimitInfo { get; }

    // Gets the temporary QR-code popup panel.
    public QrCodeViewModel QrCode { get; }

    // Gets the temporary password-protection popup panel.
    public PasswordProtectionViewModel PasswordProtection { get; }

    // Gets the temporary link-lifetime popup panel.
    public LinkLifetimeViewModel LinkLifetime { get; }

    // Gets the transient toast host.
    public ToastHostViewModel ToastHost { get; }

    // Gets the temporary easter-egg snake game popup panel.
    public SnakeGameViewModel SnakeGame { get; }

    // Gets the temporary custom-URL popup panel.
    public CustomUrlViewModel CustomUrl { get; }

    // Gets the temporary tray-window placement popup panel.
    public WindowPositionViewModel WindowPosition { get; }

    // Gets the temporary settings popup panel.
    public SettingsViewModel Settings { get; }

    // Gets the temporary store-review prompt overlay.
    public StoreReviewPromptViewModel StoreReviewPrompt { get; }

    // Gets the modal About panel.
    public AboutViewModel About { get; }

    // Gets the app-level footer shared by all primary tray-window surfaces.
    public FooterViewModel Footer { get; }

    // Counts apps whose copyable link is currently marked live.
    public int LiveAppCount => Apps.Count(app => app.IsLive);

    // Gets the header icon path for the active app-icon setting.
    public string HeaderIconPath => _appIconService.HeaderIconPath;

    // Gets the header icon image for the active app-icon setting.
    public IImage? HeaderIcon => _appIconService.HeaderIcon;

    // Gets whether the header caret currently represents top-placed tray-window restoration.
    public bool IsMinimizeChevronUp => IsTopWindowPlacement(_windowPlacement);

    // Gets whether the header caret currently represents bottom-placed tray-window restoration.
    public bool IsMinimizeChevronDown => !IsMinimizeChevronUp;

    // Minimizes the tray window into the taskbar instead of exiting.
    public IRelayCommand MinimizeWindowCommand { get; }

    // Opens the modal About panel.
    public IRelayCommand OpenAboutCommand { get; }
    /// <summary>
    /// Opens the settings panel, but only once no startup gate is visible.
    /// </summary>
    public IRelayCommand OpenSettingsCommand { get; }

    // Confirms shutdown before exiting the tray process.
    public IAsyncRelayCommand CloseApplicationCommand { get; }

    // Runs the startup diagnostic, responsible-use consent and first-run setup, then starts app discovery.
    public async Task StartAsync()
    {
        // The lock is held across every await here, so concurrent calls from the window and from
        // the Passed event run one after another. A second caller then sees the flags the first
        // one set.
        await _startupLock.WaitAsync();

        try
        {
            // A fatal diagnostic leaves this flag false, so the next call runs the diagnostic
            // again. A later Passed event also sets the flag before calling back in.
            if (!_startupDiagnosticsPassed)
            {
                StartupDiagnosticsResult diagnostic = await StartupDiagnostics.RunAsync();
                if (diagnostic.IsFatal)
                {
                    return;
                }

                _startupDiagnosticsPassed = true;
            }

            // This check comes after the diagnostic and before consent. Repeated calls therefore
            // never add a second discovery start or show consent again once normal startup has
            // begun.
            if (_normalStartupStarted)
            {
                return;
            }

            // A declined consent returns without setting the started flag, so a later call can ask
            // for consent again.
            if (!await ResponsibleUse.EnsureAcceptedAsync())
            {
                return;
            }

            // The flag is set before first-run setup. A failure after this point does not rerun
            // consent or setup on the next call.
            _normalStartupStarted = true;
            try
            {
                await FirstRunSetup.EnsureReadyAsync();
            }
            catch
            {
                // First-run setup failures must not block the tray.
            }

            // Preferences must be loaded before discovery starts, because new rows read the
            // remembered publish mode the moment snapshots arrive.
            await _userPreferenceService.InitializeAsync(default);
            await _appRefreshService.StartAsync();
            // Usage is recorded before eligibility is checked, so this launch counts toward the
            // prompt decision.
            _reviewPromptService.RecordAppUsage();
            _reviewPromptService.ShowPromptIfEligible();
        }
        finally
        {
            // Releasing in finally frees later callers even when an early return happens or an
            // await throws.
            _startupLock.Release();
        }
    }

    // Stops native app discovery before process shutdown.
    public Task StopAsync() => _appRefreshService.StopAsync();

    // Connects desktop window actions without coupling this view model to Avalonia.
    public void SetShellActions(Action minimizeWindow, Func<int, Task> closeApplication)
    {
        // With no explicit exit action, a direct exit falls back to closing with a live count of
        // zero.
        SetShellActions(minimizeWindow, closeApplication, () => closeApplication(0));
    }

    // Connects window, close and direct-exit actions.
    public void SetShellActions(Action minimizeWindow, Func<int, Task> closeApplication, Func<Task> exitApplication)
    {
        _minimizeWindow = minimizeWindow;
        _closeApplication = closeApplication;
        _exitApplication = exitApplication;
        // Lambdas are passed instead of the delegate itself so these panels always call whichever
        // exit action is current, even after a later reconnect.
        StartupDiagnostics.SetExitAction(() => _exitApplication());
        ResponsibleUse.SetExitAction(() => _exitApplication());
    }

    // Updates the header chevron direction for the tray-window placement.
    public void SetWindowPlacement(TrayWindowPlacement placement)
    {
        // Change notifications fire only when the placement moves between top and bottom.
        // Switching between two top placements leaves the chevron as it is.
        bool wasTop = IsMinimizeChevronUp;
        _windowPlacement = placement;
        if (wasTop != IsMinimizeChevronUp)
        {
            OnPropertyChanged(nameof(IsMinimizeChevronUp));
            OnPropertyChanged(nameof(IsMinimizeChevronDown));
        }
    }

    // Closes the application with the current live app count.
    private Task CloseApplicationAsync() => _closeApplication(LiveAppCount);
    /// <summary>
    /// Settings stay unavailable while any startup gate covers the content. The three gate handlers
    /// re-query this whenever their visibility changes.
    /// </summary>
    private bool CanOpenSettings() => !StartupDiagnostics.IsVisible && !ResponsibleUse.IsVisible && !FirstRunSetup.IsVisible;

    // A passing diagnostic resumes the normal idempotent app startup.
    private void OnStartupDiagnosticsPassed()
    {
        _startupDiagnosticsPassed = true;
        // The task is discarded because event handlers cannot await. The lock inside StartAsync
        // still serializes this call against a startup already in progress.
        _ = StartAsync();
    }

    // Forwards diagnostic visibility and the dependent settings-command state to Avalonia.
    private void OnStartupDiagnosticsChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(StartupDiagnosticsViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(CurrentContent));
            OpenSettingsCommand.NotifyCanExecuteChanged();
        }
    }

    // Forwards responsible-use visibility and the dependent settings-command state.
    private void OnResponsibleUseChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResponsibleUseViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(CurrentContent));
            OpenSettingsCommand.NotifyCanExecuteChanged();
        }
    }

    // Forwards confirmation visibility changes to the shell window.
    private void OnShutdownConfirmationChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ShutdownConfirmationViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards About visibility changes to the shell window.
    private void OnAboutChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(AboutViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards public-link popup visibility changes.
    private void OnPublicLinkInfoChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(PublicLinkInfoViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    /// <summary>
    /// Forwards Cloudflare rate-limit popup visibility changes.
    /// </summary>
    private void OnCloudflareRateLimitInfoChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(CloudflareRateLimitInfoViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    /// <summary>
    /// Forwards Cloudflare tunnel-error popup visibility changes.
    /// </summary>
    private void OnCloudflareTunnelErrorInfoChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(CloudflareTunnelErrorInfoViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards public quota-warning popup visibility changes.
    private void OnTunnelLimitInfoChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(TunnelLimitInfoViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards QR-code popup visibility changes.
    private void OnQrCodeChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(QrCodeViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards store-review modal visibility changes.
    private void OnStoreReviewPromptChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(StoreReviewPromptViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards password-protection popup visibility changes.
    private void OnPasswordProtectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(PasswordProtectionViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards link-lifetime popup visibility changes.
    private void OnLinkLifetimeChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(LinkLifetimeViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards easter-egg snake game popup visibility changes.
    private void OnSnakeGameChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SnakeGameViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards custom-URL popup visibility changes.
    private void OnCustomUrlChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(CustomUrlViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards both popup visibility and chosen-placement changes.
    private void OnWindowPositionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(WindowPositionViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
        // A new placement updates the header chevron right away, without waiting for the popup to
        // close.
        if (args.PropertyName == nameof(WindowPositionViewModel.SelectedPlacement))
        {
            SetWindowPlacement(WindowPosition.SelectedPlacement);
        }
    }

    // Forwards settings-popup visibility changes.
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SettingsViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(OverlayContent));
        }
    }

    // Forwards first-run setup visibility and the dependent settings-command state.
    private void OnFirstRunSetupChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(FirstRunSetupViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(CurrentContent));
            OpenSettingsCommand.NotifyCanExecuteChanged();
        }
    }

    // Normalizes an app snapshot delivered by background native discovery.
    private void OnAppsUpdated(IReadOnlyList<LocalApp> apps)
    {
        // Background polling must cross to Avalonia's UI thread before mutation.
        _uiDispatcher.Post(() =>
        {
            UpdateCollection(apps);
            NotifyAppCollectionStateChanged();
        });
    }

    // Preserves existing row identities and adds rows sorted by port.
    private void UpdateCollection(IEnumerable<LocalApp> apps)
    {
        // Several snapshots can share one stable key, so each key keeps one app. The one whose
        // share URL encodes its own port wins, and after that the lowest port. Example: ports 5174
        // and 5173 with a share URL for 5174 keep 5174; if neither matches, 5173 is kept.
        Dictionary<string, LocalApp> snapshotByKey = apps
            .GroupBy(LocalAppIdentity.GetStableKey)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(PortMatchesShareUrl)
                    .ThenBy(app => app.Port)
                    .First());

        // Walking backwards keeps the remaining indexes valid while rows are removed. A removed
        // row is unsubscribed and disposed so that a dropped app no longer drives the badge or the
        // preference store.
        for (int index = Apps.Count - 1; index >= 0; index--)
        {
            if (!snapshotByKey.ContainsKey(Apps[index].StableKey))
            {
                Apps[index].PropertyChanged -= OnAppItemPropertyChanged;
                Apps[index].Dispose();
                Apps.RemoveAt(index);
            }
        }

        // Only new rows follow port order. Surviving rows keep their old position even if their
        // port changed, which keeps row identities stable under the list.
        foreach (KeyValuePair<string, LocalApp> entry in snapshotByKey.OrderBy(entry => entry.Value.Port))
        {
            LocalApp app = entry.Value;
            // This is a linear scan per snapshot entry, so an update costs rows times entries.
            // That is fine for the small number of local apps.
            AppItemViewModel? existing = Apps.FirstOrDefault(item => item.StableKey == entry.Key);
            if (existing is null)
            {
                AppItemViewModel item = _appItemFactory.Create(app);
                // The remembered mode is applied before the handler is attached. This stops the
                // preference from being written back just because a row was created.
                ApplyRememberedPublishMode(item);
                item.PropertyChanged += OnAppItemPropertyChanged;
                Apps.Add(item);
            }
            else
            {
                // An existing row is updated in place so its view-model identity and any open UI
                // state survive a refresh.
                existing.UpdateFrom(app);
            }

        }
    }

    // Chooses the snapshot whose port is the one encoded in its share URL.
    private static bool PortMatchesShareUrl(LocalApp app)
    {
        return LocalAppIdentity.TryGetLocalHttpOriginPort(app.ShareUrl, out int encodedPort) && encodedPort == app.Port;
    }

    // Recomputes dependent summary state when nested row state changes.
    private void OnAppItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Both the badge and LiveAppCount are recomputed by counting all rows, so no running total
        // can drift.
        if (args.PropertyName == nameof(AppItemViewModel.IsLive))
        {
            NotifyLiveAppStateChanged();
        }

        if (args.PropertyName == nameof(AppItemViewModel.PublishMode))
        {
            RememberSelectedPublishMode(sender);
        }
    }

    // Applies the remembered publish-mode preference to a newly created row.
    private void ApplyRememberedPublishMode(AppItemViewModel item)
    {
        item.PublishMode = _userPreferenceService.GetPreferredPublishMode();
    }

    // Persists a row's changed publish mode as the preferred one.
    private void RememberSelectedPublishMode(object? sender)
    {
        if (sender is AppItemViewModel item)
        {
            // The task is discarded so the UI stays responsive. Saves can overlap, and the order
            // in which they finish is not controlled here.
            _ = RememberSelectedPublishModeAsync(item.PublishMode);
        }
    }

    /// <summary>
    /// Any storage failure is swallowed, so this fire-and-forget task never faults unobserved.
    /// </summary>
    private async Task RememberSelectedPublishModeAsync(AppPublishMode mode)
    {
        try
        {
            await _userPreferenceService.SetPreferredPublishModeAsync(mode);
        }
        catch
        {
            // The local UI selection remains effective even when preference storage is unavailable.
        }
    }

    // Keeps the visible empty/app state and tray badge synchronized.
    private void NotifyAppCollectionStateChanged()
    {
        OnPropertyChanged(nameof(CurrentContent));
        NotifyLiveAppStateChanged();
    }

    // Updates the app-icon badge from the live app-row count.
    private void NotifyLiveAppStateChanged()
    {
        // The badge is updated before the property notification, so the icon and the bound count
        // change together.
        _appIconService.SetLiveAppCount(LiveAppCount);
        OnPropertyChanged(nameof(LiveAppCount));
    }

    // Refreshes header artwork when the active app icon changes.
    private void OnAppIconChanged(object? sender, EventArgs args)
    {
        OnPropertyChanged(nameof(HeaderIconPath));
        OnPropertyChanged(nameof(HeaderIcon));
    }

    /// <summary>
    /// Only the two top placements count as top; every other placement shows the downward chevron.
    /// </summary>
    private static bool IsTopWindowPlacement(TrayWindowPlacement placement)
    {
        return placement is TrayWindowPlacement.TopLeft or TrayWindowPlacement.TopRight;
    }
}
