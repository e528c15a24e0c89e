/*
 * Supplies tray placement geometry from the window's primary Avalonia screen. It reports the
 * working area, full bounds and scaling factor, tagged with a fixed source label, or reports
 * failure when no primary screen is known.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace LorneRa.App.Services.Tray;

internal sealed class AvaloniaTrayScreenInfoProvider : ITrayScreenInfoProvider
{
    private AvaloniaTrayScreenInfoProvider()
    {
    }

    public static AvaloniaTrayScreenInfoProvider Instance { get; } = new();

    public bool TryGetScreenInfo(Window window, out TrayScreenInfo screenInfo)
    {
        Screen primaryScreen = window.Screens.Primary;
        // With no primary screen there is nothing to measure, so the out value is null and the
        // composite provider moves on to its next source.
        if (primaryScreen == null)
        {
            screenInfo = null;
            return false;
        }

        screenInfo = new TrayScreenInfo(
            primaryScreen.WorkingArea,
            primaryScreen.Bounds,
            primaryScreen.Scaling,
            "avalonia-primary");
        return true;
    }
}
