/*
 * Exposes the binary path and ensures the binary is present, optionally reporting setup progress.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelBinaryManager
{
    string BinaryPath { get; }

    Task<string> EnsureBinaryAsync(
        IProgress<TunnelBinarySetupProgress>? progress = null);
}
