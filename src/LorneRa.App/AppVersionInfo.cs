using System.Reflection;

namespace LorneRa.App;

/// <summary>
/// The app's version as built into this assembly.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>
    /// The informational version without its source-revision suffix ("1.2.0+abc" gives "1.2.0"),
    /// or the assembly version when there is none.
    /// </summary>
    public static string GetCurrentVersion()
    {
        var assembly = typeof(AppVersionInfo).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var revisionStart = informationalVersion.IndexOf('+');
            return revisionStart < 0 ? informationalVersion : informationalVersion[..revisionStart];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
