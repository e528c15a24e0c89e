/*
 * Tries a fixed list of screen-info providers in order and returns the first success. The default
 * instance asks Avalonia first and then X11; if every provider fails, the out value is null.
 */
using Avalonia.Controls;

namespace LorneRa.App.Services.Tray;

internal sealed class CompositeTrayScreenInfoProvider : ITrayScreenInfoProvider
{
    private ITrayScreenInfoProvider[] _providers;

    public CompositeTrayScreenInfoProvider(params ITrayScreenInfoProvider[] providers)
    {
        _providers = providers;
    }

    public static CompositeTrayScreenInfoProvider Default { get; } = new CompositeTrayScreenInfoProvider(
        AvaloniaTrayScreenInfoProvider.Instance,
        X11TrayScreenInfoProvider.Instance);

    public bool TryGetScreenInfo(Window window, out TrayScreenInfo screenInfo)
    {
        // Order sets priority, because an earlier provider that succeeds shadows all later ones.
        // An empty array goes straight to failure.
        foreach (ITrayScreenInfoProvider provider in _providers)
        {
            if (provider.TryGetScreenInfo(window, out screenInfo))
                return true;
        }

        screenInfo = null;
        return false;
    }
}
