/*
 * Groups per-session publish options: a password protection mode with its optional runtime
 * password, and a link lifetime. HasAnySetting is true when either one is enabled.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed record AppPublishSessionSettings
{
    public static AppPublishSessionSettings Empty { get; } = new();

    public TunnelPasswordProtection PasswordProtection { get; init; } = TunnelPasswordProtection.Disabled;

    public string? RuntimePassword { get; init; }

    public LinkLifetimeSettings LinkLifetime { get; init; } = LinkLifetimeSettings.Disabled;

    public bool HasAnySetting =>
        PasswordProtection.IsEnabled ||
        LinkLifetime.IsEnabled;
}
