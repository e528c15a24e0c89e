/*
 * Setup phases of the tunnel binary, declared from checking through to ready.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum TunnelBinarySetupPhase
{
    Checking,
    Connecting,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    WritingMetadata,
    Ready
}
