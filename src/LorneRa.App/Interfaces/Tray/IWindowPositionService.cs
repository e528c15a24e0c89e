/*
 * Works out a window's screen position for a corner and edge offset, and returns null when it
 * finds none.
 */
using Avalonia;
using Avalonia.Controls;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Interfaces.Tray;

public interface IWindowPositionService
{
    PixelPoint? Position(
        Window window,
        TrayWindowPlacement placement,
        double edgeOffsetDip);
}
