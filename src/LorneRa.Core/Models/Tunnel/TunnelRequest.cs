namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A request to publish a local app on a quick link. Fingerprint is null when the app has none.
/// </summary>
public sealed class TunnelRequest
{
    public int Port { get; init; }

    public string OriginUrl { get; init; } = string.Empty;

    public string? Fingerprint { get; init; }

    public bool AllowInvalidOriginCertificate { get; init; }

    public TunnelPasswordProtection PasswordProtection { get; init; } = TunnelPasswordProtection.Disabled;
}
