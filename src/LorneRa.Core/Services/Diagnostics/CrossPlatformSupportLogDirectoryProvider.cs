using LorneRa.Core.Interfaces.Diagnostics;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// The usual log folder of each platform: %LOCALAPPDATA%\LorneRa\logs on Windows,
/// ~/Library/Logs/LorneRa on macOS, $XDG_STATE_HOME/LorneRa/logs (default ~/.local/state) on
/// Linux, and the local application-data folder elsewhere.
/// </summary>
public sealed class CrossPlatformSupportLogDirectoryProvider : ISupportLogDirectoryProvider
{
    private const string AppFolderName = "LorneRa";

    public string GetLogDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return GetPlatform() switch
        {
            SupportLogPlatform.Windows => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName,
                "logs"),
            SupportLogPlatform.MacOS => Path.Combine(home, "Library", "Logs", AppFolderName),
            SupportLogPlatform.Linux => Path.Combine(GetLinuxStateHome(home), AppFolderName, "logs"),
            _ => Path.Combine(GetOtherRoot(), AppFolderName, "logs")
        };
    }

    private static SupportLogPlatform GetPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return SupportLogPlatform.Windows;
        }

        if (OperatingSystem.IsMacOS())
        {
            return SupportLogPlatform.MacOS;
        }

        return OperatingSystem.IsLinux() ? SupportLogPlatform.Linux : SupportLogPlatform.Other;
    }

    private static string GetLinuxStateHome(string home)
    {
        // The XDG spec ignores a relative value.
        var stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        return !string.IsNullOrWhiteSpace(stateHome) && Path.IsPathRooted(stateHome)
            ? stateHome
            : Path.Combine(home, ".local", "state");
    }

    private static string GetOtherRoot()
    {
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(localData) ? Path.GetTempPath() : localData;
    }
}
