/*
 * Groups init-only inputs under a stable key: app name, origin URL, port, password protection,
 * certificate leniency and optional fingerprint.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed class CustomUrlRequest
{
    public string StableKey { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string OriginUrl { get; init; } = string.Empty;
    public int Port { get; init; }
    /// <summary>
    /// Password protection stays Disabled unless a caller sets it.
    /// </summary>
    public TunnelPasswordProtection PasswordProtection { get; init; }
        = TunnelPasswordProtection.Disabled;
    public bool AllowInvalidOriginCertificate { get; init; }
    public string? Fingerprint { get; init; }
}
