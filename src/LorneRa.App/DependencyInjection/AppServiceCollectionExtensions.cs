/*
 * Builds the desktop app's dependency injection graph, registering every shown service, view model
 * and window as a singleton so each resolves to one shared instance for the container's life.
 * AddLorneRaApp is the entry point: it registers the host-supplied lifetime and instance
 * coordinator as ready-made instances, adds the hosting layer, and then hands off to
 * AddAvaloniaShell for the UI and app services. Registration only records descriptors, so the
 * AddSingleton calls need not follow dependency order, because objects are built when first
 * resolved. A few entries use factories to share one instance across interfaces or to build
 * objects with explicit arguments.
 */
using Avalonia.Controls.ApplicationLifetimes;
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Icons;
using LorneRa.App.Interfaces.Notifications;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Interfaces.ResponsibleUse;
using LorneRa.App.Interfaces.Settings;
using LorneRa.App.Interfaces.Tray;
using LorneRa.App.Interfaces.ViewModels;
using LorneRa.App.Services.Host.AppInstance;
using LorneRa.App.Services.Host.Browser;
using LorneRa.App.Services.Host.Clipboard;
using LorneRa.App.Services.Host.Folders;
using LorneRa.App.Services.Host.UI;
using LorneRa.App.Services.AppLinks;
using LorneRa.App.Services.Icons;
using LorneRa.App.Services.Notifications;
using LorneRa.App.Services.Preferences;
using LorneRa.App.Services.ResponsibleUse;
using LorneRa.App.Services.Reviews;
using LorneRa.App.Services.Settings;
using LorneRa.App.Services.Tray;
using LorneRa.App.Services.ViewModels;
using LorneRa.App.ViewModels;
using LorneRa.App.ViewModels.CustomUrls;
using LorneRa.App.Views;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Hosting.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace LorneRa.App.DependencyInjection;

public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Call once at startup, before the provider is built; it returns the same collection so calls
    /// can be chained.
    /// </summary>
    public static IServiceCollection AddLorneRaApp(
        this IServiceCollection services,
        IClassicDesktopStyleApplicationLifetime desktop,
        IAppInstanceCoordinator instanceCoordinator)
    {
        // Generic inference registers the instance under the parameter's interface type, so
        // consumers must ask for IClassicDesktopStyleApplicationLifetime, not its concrete class,
        // and the container does not dispose instances passed in this way.
        services.AddSingleton(desktop);
        services.AddSingleton(instanceCoordinator);
        services.AddLorneRaHosting();

        return services.AddAvaloniaShell();
    }

    private static IServiceCollection AddAvaloniaShell(this IServiceCollection services)
    {
        // Every resolve returns this same window, so any state set on it carries across all its
        // users.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<StartupDiagnosticsViewModel>();
        services.AddSingleton<ResponsibleUseViewModel>();
        services.AddSingleton<FirstRunSetupViewModel>();
        services.AddSingleton<ShutdownConfirmationViewModel>();
        services.AddSingleton<PublicLinkInfoViewModel>();
        services.AddSingleton<CloudflareRateLimitInfoViewModel>();
        services.AddSingleton<CloudflareTunnelErrorInfoViewModel>();
        services.AddSingleton<TunnelLimitInfoViewModel>();
        services.AddSingleton<QrCodeViewModel>();
        services.AddSingleton<PasswordProtectionViewModel>();
        services.AddSingleton<LinkLifetimeViewModel>();
        services.AddSingleton<ToastHostViewModel>();
        services.AddSingleton<SnakeGameViewModel>();
        services.AddSingleton<CustomUrlViewModel>();
        services.AddSingleton<WindowPositionViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<StoreReviewPromptViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<FooterViewModel>();
        services.AddSingleton<IAppIconService, AppIconService>();
        services.AddSingleton<IToastService, ToastService>();
        services.AddSingleton<MainViewModel>();

        services.AddSingleton<IAppItemViewModelFactory, AppItemViewModelFactory>();

        services.AddSingleton<IAppLinkService, AppLinkService>();
        services.AddSingleton<IAppPublishSessionSettingsStore, AppPublishSessionSettingsStore>();
        services.AddSingleton<IAppUserPreferenceStore, JsonAppUserPreferenceStore>();
        services.AddSingleton<IAppUserPreferenceService, AppUserPreferenceService>();
        services.AddSingleton<IResponsibleUseService, ResponsibleUseService>();
        services.AddSingleton<IReviewPromptStateStore, ReviewPromptStateStore>();
        // These two are registered by concrete type only, so dependents must take
        // ReviewPromptPolicy and ReviewPromptCoordinator directly rather than through an
        // interface.
        services.AddSingleton<ReviewPromptPolicy>();
        services.AddSingleton<ReviewPromptCoordinator>();
        services.AddSingleton<IReviewPromptService, ReviewPromptService>();
        // The method group serves as the factory, and as a singleton it runs at most once, on
        // first resolve.
        services.AddSingleton<IStoreReviewService>(CreateStoreReviewService);
        services.AddSingleton<IAppLinkStartGate, AppLinkStartGate>();

        // The Func itself is the singleton. The readiness service is resolved once when the Func
        // is first built and then captured, while each call of the Func makes a new controller, so
        // every use gets a fresh controller that shares one readiness service.
        services.AddSingleton<Func<IPublicLinkVerificationController>>(provider =>
        {
            var readinessService =
                provider.GetRequiredService<LorneRa.Core.Interfaces.Tunnel.IPublicLinkReadinessService>();

            return () =>
                new PublicLinkVerificationController(readinessService);
        });

        services.AddSingleton<IPublicLinkInfoService, PublicLinkInfoService>();
        services.AddSingleton<IQrCodeImageService, QrCodeImageService>();
        services.AddSingleton<IQrCodeViewService, QrCodeViewService>();
        services.AddSingleton<IPasswordProtectionViewService, PasswordProtectionViewService>();
        services.AddSingleton<ILinkLifetimeViewService, LinkLifetimeViewService>();
        services.AddSingleton<ICustomUrlViewService, CustomUrlViewService>();
        services.AddSingleton<IAppLinkStartErrorPresenter, AppLinkStartErrorPresenter>();
        services.AddSingleton<
            ICloudflareRateLimitInfoService,
            CloudflareRateLimitInfoService>();

        services.AddSingleton<
            ICloudflareTunnelErrorInfoService,
            CloudflareTunnelErrorInfoService>();

        services.AddSingleton<
            ITunnelLimitInfoService,
            TunnelLimitInfoService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        // The concrete type is registered once and the two interfaces below forward to it, so
        // requesters and notifiers reach the same object. Registering each interface with its own
        // implementation type would instead create separate instances that share no state.
        services.AddSingleton<ShellDismissalService>();
        services.AddSingleton<IShellDismissalRequester>(provider =>
            provider.GetRequiredService<ShellDismissalService>());
        services.AddSingleton<IShellDismissalNotifier>(provider =>
            provider.GetRequiredService<ShellDismissalService>());
        services.AddSingleton<IBrowserService, BrowserService>();
        services.AddSingleton<IFolderLauncher, SystemFolderLauncher>();
        services.AddSingleton<ISettingsActionsService, SettingsActionsService>();
        services.AddSingleton<IShutdownConfirmationService, ShutdownConfirmationService>();
        services.AddSingleton<IAppInstanceActivationService, AppInstanceActivationService>();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        // This is an existing instance taken from a static property, so the container returns that
        // object as-is and does not dispose it.
        services.AddSingleton<ITrayScreenInfoProvider>(CompositeTrayScreenInfoProvider.Default);
        // Built by hand with only the screen info provider, reusing the single instance registered
        // above.
        services.AddSingleton<IWindowPositionService>(provider =>
            new WindowPositionService(
                provider.GetRequiredService<ITrayScreenInfoProvider>()));
        // The strategy comes from a factory given the window position singleton, so both work from
        // the same screen info provider.
        services.AddSingleton<ITrayWindowPlacementStrategy>(provider =>
            TrayWindowPlacementStrategyFactory.Create(
                provider.GetRequiredService<IWindowPositionService>()));

        services.AddSingleton<ITrayPopupService, TrayPopupService>();
        services.AddSingleton<ShellDismissalPopupHider>();
        services.AddSingleton<ITrayService, TrayService>();

        return services;
    }

    /// <summary>
    /// Supplies a NoStoreReviewService for IStoreReviewService, and because the registration is a
    /// singleton this runs once per container.
    /// </summary>
    private static IStoreReviewService CreateStoreReviewService(IServiceProvider provider)
    {
        return new NoStoreReviewService();
    }
}
