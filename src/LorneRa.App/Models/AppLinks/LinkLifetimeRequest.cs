/*
 * Carries a port and its current link lifetime settings, which default to disabled.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed record LinkLifetimeRequest
{
    public int Port { get; init; }

    public LinkLifetimeSettings CurrentSettings { get; init; } = LinkLifetimeSettings.Disabled;
}
