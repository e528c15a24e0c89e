/*
 * Holds the current app icon state along with header and tray images. Callers push the live app
 * count in and watch CurrentChanged for updates.
 */
using Avalonia.Controls;
using Avalonia.Media;
using LorneRa.App.Models.Icons;

namespace LorneRa.App.Interfaces.Icons;

public interface IAppIconService
{
    event EventHandler CurrentChanged;

    AppIconState Current { get; }
    string HeaderIconPath { get; }
    IImage HeaderIcon { get; }
    WindowIcon TrayIcon { get; }
    void SetLiveAppCount(int liveAppCount);
}
