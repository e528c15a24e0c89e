/*
 * Immutable record of a tray window's visibility and positions, with its bounds, frame and
 * primary-screen details kept as preformatted strings.
 */
using Avalonia;

namespace LorneRa.App.Services.Tray;

internal sealed record TrayWindowDiagnosticsSnapshot(
    bool IsVisible,
    PixelPoint Position,
    PixelPoint? RequestedPosition,
    string PlatformHandle,
    string Bounds,
    string FrameSize,
    string ScreenSource,
    string PrimaryWorkingArea,
    string PrimaryBounds,
    double? PrimaryScaling);
