/*
 * Classifies the running Linux session from environment variables and /etc/os-release.
 * XDG_SESSION_TYPE gives the session type, the three desktop variables give the desktop kind, and
 * those plus WINDOW_MANAGER give the window manager. Each value is split into tokens, each token
 * is reduced to a file name without extension, and the result is compared case-insensitively with
 * known names. The raw variable values and the os-release ID and ID_LIKE fields are kept alongside
 * the classifications. The public overload reads from the live system source, and the internal one
 * accepts any source.
 */
namespace LorneRa.App.Services.Tray;

internal static class LinuxDesktopEnvironmentDetector
{
    private const string OsReleasePath = "/etc/os-release";

    public static LinuxDesktopEnvironment Detect()
    {
        return Detect(SystemLinuxDesktopEnvironmentSource.Instance);
    }

    internal static LinuxDesktopEnvironment Detect(ILinuxDesktopEnvironmentSource source)
    {
        LinuxSessionType sessionType = DetectSessionType(source.GetEnvironmentVariable("XDG_SESSION_TYPE"));
        string currentDesktop = source.GetEnvironmentVariable("XDG_CURRENT_DESKTOP");
        string desktopSession = source.GetEnvironmentVariable("DESKTOP_SESSION");
        string sessionDesktop = source.GetEnvironmentVariable("XDG_SESSION_DESKTOP");
        string windowManagerEnvironment = source.GetEnvironmentVariable("WINDOW_MANAGER");

        // WINDOW_MANAGER is left out of desktop detection but joins these values for
        // window-manager detection. So a token such as "xfwm4" in XDG_CURRENT_DESKTOP also counts
        // toward the window manager.
        string[] desktopValues = [currentDesktop, desktopSession, sessionDesktop];
        string[] windowManagerValues = [windowManagerEnvironment];

        string osRelease = source.ReadFileIfExists(OsReleasePath);
        return new LinuxDesktopEnvironment(
            sessionType,
            DetectDesktop(desktopValues),
            DetectWindowManager(desktopValues.Concat(windowManagerValues)),
            currentDesktop,
            desktopSession,
            sessionDesktop,
            windowManagerEnvironment,
            ReadOsReleaseValue(osRelease, "ID"),
            ReadOsReleaseValue(osRelease, "ID_LIKE"));
    }

    /// <summary>
    /// The match is exact and case-insensitive, so "X11" matches. Null, empty or any other value,
    /// such as "tty", gives Unknown.
    /// </summary>
    private static LinuxSessionType DetectSessionType(string value)
    {
        if (string.Equals(value, "x11", StringComparison.OrdinalIgnoreCase))
            return LinuxSessionType.X11;

        if (string.Equals(value, "wayland", StringComparison.OrdinalIgnoreCase))
            return LinuxSessionType.Wayland;

        return LinuxSessionType.Unknown;
    }

    /// <summary>
    /// Check order decides ties when several desktops appear. "XFCE:GNOME" yields Xfce because Xfce
    /// is tested first, and "ubuntu:GNOME" yields Gnome.
    /// </summary>
    private static LinuxDesktopKind DetectDesktop(IEnumerable<string> values)
    {
        if (ContainsAnyToken(values, "xfce", "xfce4"))
            return LinuxDesktopKind.Xfce;

        if (ContainsAnyToken(values, "gnome", "ubuntu"))
            return LinuxDesktopKind.Gnome;

        if (ContainsAnyToken(values, "kde", "plasma"))
            return LinuxDesktopKind.Kde;

        return LinuxDesktopKind.Unknown;
    }

    /// <summary>
    /// As with desktops, the first matching check wins: Xfwm4, then Mutter, then KWin.
    /// </summary>
    private static LinuxWindowManagerKind DetectWindowManager(IEnumerable<string> values)
    {
        if (ContainsAnyToken(values, "xfwm4"))
            return LinuxWindowManagerKind.Xfwm4;

        if (ContainsAnyToken(values, "mutter", "gnome-shell"))
            return LinuxWindowManagerKind.Mutter;

        if (ContainsAnyToken(values, "kwin", "kwin_x11", "kwin_wayland"))
            return LinuxWindowManagerKind.KWin;

        return LinuxWindowManagerKind.Unknown;
    }

    /// <summary>
    /// Whole tokens are matched, not substrings, so "xfce4-session" does not match "xfce".
    /// </summary>
    private static bool ContainsAnyToken(IEnumerable<string> values, params string[] tokens)
    {
        return values
            .SelectMany(SplitDesktopTokens)
            .Any(value => tokens.Any(token => string.Equals(value, token, StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string> SplitDesktopTokens(string value)
    {
        // Null or blank variables contribute no tokens, so unset variables are simply ignored.
        if (string.IsNullOrWhiteSpace(value))
            yield break;

        foreach (string token in value.Split([':', ';', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // This strips any directory and extension, so "/usr/bin/xfwm4" becomes "xfwm4" and
            // "plasma.desktop" becomes "plasma".
            string normalized = Path.GetFileNameWithoutExtension(token);
            if (!string.IsNullOrWhiteSpace(normalized))
                yield return normalized;
        }
    }

    private static string ReadOsReleaseValue(string osRelease, string key)
    {
        if (string.IsNullOrWhiteSpace(osRelease))
            return null;

        foreach (string line in osRelease.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separatorIndex = line.IndexOf('=');
            // A position of zero or less skips lines with no '=' or an empty key. The key
            // comparison is case-sensitive, so "id=x" does not match "ID".
            if (separatorIndex <= 0 || !string.Equals(line[..separatorIndex], key, StringComparison.Ordinal))
                continue;

            // Everything after the first '=' is taken, and quotes are trimmed. For example,
            // ID_LIKE="ubuntu debian" gives ubuntu debian. The first matching line wins, and
            // TrimEntries also strips a trailing '\r'.
            return line[(separatorIndex + 1)..].Trim().Trim('"');
        }

        return null;
    }
}
