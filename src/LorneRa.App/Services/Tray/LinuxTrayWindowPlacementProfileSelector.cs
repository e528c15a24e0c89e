/*
 * Picks the StrictRemap placement profile only for X11 sessions whose environment is Xfce-like;
 * Wayland, unknown sessions and other desktops get Generic.
 */
namespace LorneRa.App.Services.Tray;

internal static class LinuxTrayWindowPlacementProfileSelector
{
    public static LinuxTrayWindowPlacementProfile Select(LinuxDesktopEnvironment environment)
    {
        if (environment.SessionType == LinuxSessionType.X11 && environment.IsXfceLike)
            return LinuxTrayWindowPlacementProfile.StrictRemap;

        return LinuxTrayWindowPlacementProfile.Generic;
    }
}
