/*
 * Tries to read X11 screen info, reporting success.
 */
namespace LorneRa.App.Services.Tray;

internal interface IX11ScreenInfoReader
{
    bool TryRead(out X11ScreenInfo screenInfo);
}
