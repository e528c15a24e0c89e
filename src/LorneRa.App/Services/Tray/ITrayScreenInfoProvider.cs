/*
 * Tries to get screen info for a window, reporting success and filling an out value.
 */
using Avalonia.Controls;

namespace LorneRa.App.Services.Tray;

internal interface ITrayScreenInfoProvider
{
    bool TryGetScreenInfo(
        Window window,
        out TrayScreenInfo screenInfo);
}
