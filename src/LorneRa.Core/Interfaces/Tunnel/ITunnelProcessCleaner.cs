/*
 * Stops tunnel processes identified by the path of the binary they run from.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelProcessCleaner
{
    Task StopByBinaryPathAsync(string binaryPath);
}
