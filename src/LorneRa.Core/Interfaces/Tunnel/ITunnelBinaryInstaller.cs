/*
 * Installs the tunnel binary at the given path.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelBinaryInstaller
{
    Task InstallAsync(string binaryPath);
}
