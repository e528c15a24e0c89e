namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A request to publish a local app on a custom hostname through a token-authenticated tunnel.
/// </summary>
public sealed class ManagedTunnelRequest
{
    public int Port { get; init; }

    public string OriginUrl { get; init; } = string.Empty;

    public string PublicUrl { get; init; } = string.Empty;

    public string TunnelToken { get; init; } = string.Empty;

    public bool AllowInvalidOriginCertificate { get; init; }

    public string? Fingerprint { get; init; }

    public TunnelPasswordProtection PasswordProtection { get; init; } = TunnelPasswordProtection.Disabled;
}
