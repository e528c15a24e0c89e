namespace LorneRa.Core.Models.Tunnel;

public sealed class TunnelResult
{
    public int Port { get; init; }

    public string PublicUrl { get; init; } = string.Empty;
}
