/*
 * Reads the live process environment and files on disk for desktop detection, through one shared
 * instance.
 */
namespace LorneRa.App.Services.Tray;

internal sealed class SystemLinuxDesktopEnvironmentSource : ILinuxDesktopEnvironmentSource
{
    private SystemLinuxDesktopEnvironmentSource()
    {
    }

    public static SystemLinuxDesktopEnvironmentSource Instance { get; } = new();

    public string GetEnvironmentVariable(string name)
    {
        return Environment.GetEnvironmentVariable(name);
    }

    public string ReadFileIfExists(string path)
    {
        // Any exception while checking or reading, such as denied access or a file removed in
        // between, returns null, the same as a missing file.
        try
        {
            return File.Exists(path)
                ? File.ReadAllText(path)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
