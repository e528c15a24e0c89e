/*
 * Linux tray placement profiles, Generic or StrictRemap.
 */
namespace LorneRa.App.Services.Tray;

internal enum LinuxTrayWindowPlacementProfile
{
    Generic,
    StrictRemap
}
