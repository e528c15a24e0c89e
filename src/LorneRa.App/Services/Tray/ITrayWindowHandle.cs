/*
 * Wraps a tray window and covers its visibility, position, showing and activation. It also handles
 * placement by corner and offset, native moves and diagnostic snapshots.
 */
using Avalonia;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Services.Tray;

internal interface ITrayWindowHandle
{
    bool IsVisible { get; }
    PixelPoint Position { get; }

    PixelPoint? ApplyPosition(
        TrayWindowPlacement placement,
        double edgeOffsetDip);

    bool TryApplyNativePosition(PixelPoint position);

    TrayWindowDiagnosticsSnapshot CaptureDiagnosticsSnapshot(
        TrayWindowPlacement placement,
        double edgeOffsetDip,
        PixelPoint? requestedPosition);

    void Show();
    void Hide();
    void Activate();
}
