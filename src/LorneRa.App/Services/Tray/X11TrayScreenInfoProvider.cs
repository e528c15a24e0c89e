/*
 * Supplies tray geometry taken from an X11 screen reader, with scaling fixed at 1.0 and the
 * reader's own source label. By default it declines on systems other than Linux.
 */
using Avalonia.Controls;

namespace LorneRa.App.Services.Tray;

internal sealed class X11TrayScreenInfoProvider : ITrayScreenInfoProvider
{
    private IX11ScreenInfoReader _reader;
    private bool _requireLinux;

    public X11TrayScreenInfoProvider(IX11ScreenInfoReader reader, bool requireLinux = true)
    {
        _reader = reader;
        _requireLinux = requireLinux;
    }

    public static X11TrayScreenInfoProvider Instance { get; } = new(new X11ScreenInfoReader());

    public bool TryGetScreenInfo(Window window, out TrayScreenInfo screenInfo)
    {
        // && binds tighter than ||, so on non-Linux with requireLinux set the reader is never
        // called. Otherwise, a failed read also yields null.
        if (_requireLinux && !OperatingSystem.IsLinux() || !_reader.TryRead(out X11ScreenInfo info))
        {
            screenInfo = null;
            return false;
        }

        screenInfo = new TrayScreenInfo(
            info.WorkingArea,
            info.Bounds,
            1.0,
            info.Source);
        return true;
    }
}
