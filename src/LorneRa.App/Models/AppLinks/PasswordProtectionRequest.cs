/*
 * Carries a port, its current password protection (disabled by default) and the current password,
 * which may be null.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed record PasswordProtectionRequest
{
    public int Port { get; init; }

    public TunnelPasswordProtection CurrentProtection { get; init; } =
        TunnelPasswordProtection.Disabled;

    public string? CurrentPassword { get; init; }
}
