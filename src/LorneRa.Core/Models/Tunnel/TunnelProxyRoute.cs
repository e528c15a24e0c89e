namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Where the local proxy sends traffic that arrives for PublicUrl's host.
/// </summary>
public sealed record TunnelProxyRoute
{
    public int Port { get; init; }

    public string PublicUrl { get; init; } = string.Empty;

    public string OriginUrl { get; init; } = string.Empty;

    public bool AllowInvalidOriginCertificate { get; init; }

    public string? Fingerprint { get; init; }

    public TunnelPasswordProtection PasswordProtection { get; init; } = TunnelPasswordProtection.Disabled;
}
