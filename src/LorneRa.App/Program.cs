using Avalonia;
using Avalonia.Controls;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Services.Host.AppInstance;

namespace LorneRa.App;

internal static class Program
{
    /// <summary>
    /// The instance check runs before Avalonia starts: a second launch only wakes the first
    /// instance's popup and exits. The coordinator lives until the desktop lifetime returns, because
    /// the container is handed it as an instance and never disposes it.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        using IAppInstanceCoordinator coordinator = AppInstanceCoordinatorFactory.Create();

        if (!coordinator.TryBecomePrimaryInstance())
        {
            coordinator.NotifyPrimaryInstanceAsync().GetAwaiter().GetResult();
            return 0;
        }

        return BuildAvaloniaApp(coordinator)
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    private static AppBuilder BuildAvaloniaApp(IAppInstanceCoordinator coordinator)
    {
        return AppBuilder.Configure(() => new App(coordinator))
            .UsePlatformDetect()
            .LogToTrace();
    }
}
