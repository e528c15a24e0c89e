/*
 * Places a window at a tray corner with an edge offset. Show handles a window being shown,
 * ApplyVisiblePlacement handles one already visible, and CancelPendingPlacement drops placement
 * work that is still pending.
 */
using Avalonia.Controls;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Interfaces.Tray;

public interface ITrayWindowPlacementStrategy
{
    TrayWindowPlacement DefaultPlacement { get; }
    void CancelPendingPlacement();
    void Show(
        Window window,
        TrayWindowPlacement placement,
        double edgeOffsetDip);

    void ApplyVisiblePlacement(
        Window window,
        TrayWindowPlacement placement,
        double edgeOffsetDip);
}
