/*
 * Immutable record pairing a screen's working area and bounds with its scaling factor and a source
 * label.
 */
using Avalonia;

namespace LorneRa.App.Services.Tray;

internal sealed record TrayScreenInfo(
    PixelRect WorkingArea,
    PixelRect Bounds,
    double Scaling,
    string Source);
