/*
 * Screen corner where the tray window is placed.
 */
namespace LorneRa.App.Models.Preferences;

public enum TrayWindowPlacement
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
