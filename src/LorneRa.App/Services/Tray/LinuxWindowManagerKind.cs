/*
 * Linux window managers the code tells apart, with Unknown for any other.
 */
namespace LorneRa.App.Services.Tray;

internal enum LinuxWindowManagerKind
{
    Unknown,
    Xfwm4,
    Mutter,
    KWin,
}
