/*
 * Tries to move a window, identified by its native handle, to a pixel position.
 */
using Avalonia;

namespace LorneRa.App.Services.Tray;

internal interface ITrayWindowNativePositioner
{
    bool TryMove(nint platformHandle, PixelPoint position);
}
