/*
 * Starts a tunnel binary with a token and a local port, and stops it again.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface IManagedTunnelProcess
{
    Task StartAsync(string binaryPath, string tunnelToken, int port);
    Task StopAsync();
}
