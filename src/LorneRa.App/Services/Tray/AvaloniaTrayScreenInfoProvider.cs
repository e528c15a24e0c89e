using Avalonia.Controls;
using Avalonia.Platform;

namespace LorneRa.App.Services.Tray;

/// <summary>
/// Reports the primary screen, whichever screen the window is on.
/// </summary>
internal sealed class AvaloniaTrayScreenInfoProvider : ITrayScreenInfoProvider
{
    private AvaloniaTrayScreenInfoProvider()
    {
    }

    public static AvaloniaTrayScreenInfoProvider Instance { get; } = new();

    public bool TryGetScreenInfo(Window window, out TrayScreenInfo screenInfo)
    {
        Screen appScreen = window.Screens.Primary;
        // Primary can be null when the toolkit knows no screens, and then the next provider is
        // tried.
        if (appScreen == null)
        {
            screenInfo = null;
            return false;
        }

        screenInfo = new TrayScreenInfo(
            appScreen.WorkingArea,
            appScreen.Bounds,
            appScreen.Scaling,
            "avalonia-primary");
        return true;
    }
}
