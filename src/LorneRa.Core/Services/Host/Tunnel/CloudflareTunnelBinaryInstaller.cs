using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Makes the downloaded binary executable. Windows needs no change.
/// </summary>
public sealed class CloudflareTunnelBinaryInstaller : ITunnelBinaryInstaller
{
    private const UnixFileMode ExecuteBits =
        UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    public Task InstallAsync(string binaryPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(binaryPath, File.GetUnixFileMode(binaryPath) | ExecuteBits);
        }

        return Task.CompletedTask;
    }
}
