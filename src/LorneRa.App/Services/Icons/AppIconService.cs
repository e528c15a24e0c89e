using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LorneRa.App.Interfaces.Icons;
using LorneRa.App.Models.Icons;

namespace LorneRa.App.Services.Icons;

/// <summary>
/// Loads the icon artwork once and switches the tray icon to its badged variant while any app is
/// live; CurrentChanged fires only when the state actually changes.
/// </summary>
public sealed class AppIconService : IAppIconService
{
    private const string HeaderIconAssetPath = "avares://LorneRa.App/Assets/logo-header.png";
    private const string IdleTrayIconAssetPath = "avares://LorneRa.App/Assets/tray-icon.png";
    private const string LiveTrayIconAssetPath = "avares://LorneRa.App/Assets/tray-icon-live.png";

    private readonly WindowIcon _idleTrayIcon;
    private readonly WindowIcon _liveTrayIcon;

    public AppIconService()
    {
        // All three assets are opened here, so a missing asset fails at construction rather than
        // at the first icon switch.
        HeaderIcon = new Bitmap(AssetLoader.Open(new Uri(HeaderIconAssetPath)));
        _idleTrayIcon = new WindowIcon(AssetLoader.Open(new Uri(IdleTrayIconAssetPath)));
        _liveTrayIcon = new WindowIcon(AssetLoader.Open(new Uri(LiveTrayIconAssetPath)));
    }

    public event EventHandler? CurrentChanged;

    public AppIconState Current { get; private set; } = AppIconState.Idle;

    public string HeaderIconPath => HeaderIconAssetPath;

    public IImage HeaderIcon { get; }

    /// <summary>
    /// Derived from Current, so reading it inside a CurrentChanged handler already gives the new
    /// icon.
    /// </summary>
    public WindowIcon TrayIcon => Current == AppIconState.Live ? _liveTrayIcon : _idleTrayIcon;

    public void SetLiveAppCount(int liveAppCount)
    {
        // Any positive count is Live, and zero or negative is Idle. Going from 1 to 5 raises
        // nothing, and going from 5 to 0 raises once.
        var state = liveAppCount > 0 ? AppIconState.Live : AppIconState.Idle;
        if (state == Current)
        {
            return;
        }

        Current = state;
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }
}
