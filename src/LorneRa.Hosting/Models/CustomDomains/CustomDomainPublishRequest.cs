/*
 * Carries the inputs for publishing an app under a custom domain as init-only values.
 * TunnelPasswordProtection comes from the tunnel models.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Hosting.Models.CustomDomains;

public sealed class CustomDomainPublishRequest
{
    public string StableKey { get; init; } = string.Empty;

    public string AppName { get; init; } = string.Empty;

    public string OriginUrl { get; init; } = string.Empty;

    public int Port { get; init; }

    /// <summary>
    /// Defaults to Disabled when not set.
    /// </summary>
    public TunnelPasswordProtection PasswordProtection { get; init; } = TunnelPasswordProtection.Disabled;

    public bool AllowInvalidOriginCertificate { get; init; }

    /// <summary>
    /// Nullable, unlike the other strings, which default to empty.
    /// </summary>
    public string? Fingerprint { get; init; }
}
