namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Percent is 0 to 100 when the phase can measure it, otherwise null.
/// </summary>
public sealed record TunnelBinarySetupProgress(TunnelBinarySetupPhase Phase, double? Percent = null);
