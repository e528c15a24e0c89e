using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CompiledAvaloniaXaml;
using LorneRa.App.DependencyInjection;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Tray;
using LorneRa.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LorneRa.App;

/// <summary>
/// Loads the theme, builds the container and starts the tray shell; on exit it stops app discovery
/// and disposes the container.
/// </summary>
public partial class App : Application
{
    private readonly IAppInstanceCoordinator _instanceCoordinator;
    private ServiceProvider? _services;

    public App(IAppInstanceCoordinator instanceCoordinator)
    {
        _instanceCoordinator = instanceCoordinator;
    }

    public override void Initialize()
    {
        // App.axaml holds the resources (brushes, radii, icons) that the style populators resolve
        // while they build, so it is loaded first.
        AvaloniaXamlLoader.Load(this);

        var serviceProvider = new StyleServiceProvider(this);
        AvaloniaResources.PopulateTheme(serviceProvider, Styles);
        AvaloniaResources.PopulateButtonStyles(serviceProvider, Styles);
        AvaloniaResources.PopulateCustomUrlStyles(serviceProvider, Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += OnDesktopExit;

            // Everything is resolved here on the UI thread, because the window and the tray icon
            // are built while they are resolved. The tray service pulls in the window, the popup,
            // the main view model and the shell dismissal hider.
            _services = new ServiceCollection()
                .AddLorneRaApp(desktop, _instanceCoordinator)
                .BuildServiceProvider();
            _services.GetRequiredService<ITrayService>();
            _services.GetRequiredService<IAppInstanceActivationService>().Start();
            // Showing the popup runs MainViewModel.StartAsync, the startup gates and discovery.
            _services.GetRequiredService<ITrayPopupService>().Show();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs args)
    {
        if (_services is null)
        {
            return;
        }

        var mainViewModel = _services.GetRequiredService<MainViewModel>();
        // Run off the UI thread so a continuation that wants the UI thread cannot deadlock while
        // this handler waits.
        Task.Run(mainViewModel.StopAsync).GetAwaiter().GetResult();
        _services.Dispose();
        _services = null;
    }

    /// <summary>
    /// Hands the style populators the application as their parent, so {StaticResource} keys and
    /// relative style sources resolve as they do for styles included from App.axaml.
    /// </summary>
    private sealed class StyleServiceProvider : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IUriContext
    {
        private readonly object[] _parents;

        public StyleServiceProvider(Application application)
        {
            _parents = [application];
        }

        public IEnumerable<object> Parents => _parents;

        public Uri BaseUri { get; set; } = new("avares://LorneRa.App/App.axaml");

        public object? GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(this) ? this : null;
        }
    }
}
