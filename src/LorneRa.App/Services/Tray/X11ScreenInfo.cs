/*
 * Pairs a screen's pixel working area and full bounds with a text label of their source.
 */
using Avalonia;

namespace LorneRa.App.Services.Tray;

internal sealed record X11ScreenInfo(
    PixelRect WorkingArea,
    PixelRect Bounds,
    string Source);
