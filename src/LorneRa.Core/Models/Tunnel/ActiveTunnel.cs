namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A tunnel whose process is running. IsShareActive is false once the link was stopped but the
/// process is kept warm for reuse.
/// </summary>
public sealed class ActiveTunnel
{
    public int Port { get; init; }

    public string OriginUrl { get; init; } = string.Empty;

    public string PublicUrl { get; init; } = string.Empty;

    public bool IsShareActive { get; init; }

    public string? Fingerprint { get; init; }
}
