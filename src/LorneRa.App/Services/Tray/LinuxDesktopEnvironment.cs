/*
 * Immutable snapshot of a Linux session's session type, desktop kind and window manager kind,
 * alongside the raw name strings and distro identifiers kept next to them.
 */
namespace LorneRa.App.Services.Tray;

internal sealed record LinuxDesktopEnvironment(
    LinuxSessionType SessionType,
    LinuxDesktopKind Desktop,
    LinuxWindowManagerKind WindowManager,
    string? CurrentDesktop,
    string? DesktopSession,
    string? SessionDesktop,
    string? WindowManagerName,
    string? DistroId,
    string? DistroIdLike)
{
    /// <summary>
    /// Shared fallback value with all three kinds Unknown and every string field null.
    /// </summary>
    public static LinuxDesktopEnvironment Unknown { get; } = new(
        LinuxSessionType.Unknown,
        LinuxDesktopKind.Unknown,
        LinuxWindowManagerKind.Unknown,
        null,
        null,
        null,
        null,
        null,
        null);

    /// <summary>
    /// Either match is enough, so an Xfce desktop with another window manager still counts.
    /// </summary>
    public bool IsXfceLike => Desktop == LinuxDesktopKind.Xfce || WindowManager == LinuxWindowManagerKind.Xfwm4;
}
