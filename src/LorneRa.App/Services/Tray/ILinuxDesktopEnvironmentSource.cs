/*
 * Reads environment variables and optional files, and both calls can return null.
 */
namespace LorneRa.App.Services.Tray;

internal interface ILinuxDesktopEnvironmentSource
{
    string? GetEnvironmentVariable(string name);
    string? ReadFileIfExists(string path);
}
