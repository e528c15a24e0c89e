/*
 * Wraps the chosen link lifetime settings and exposes whether they are enabled.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed record LinkLifetimeResult(LinkLifetimeSettings Settings)
{
    public bool IsEnabled => Settings.IsEnabled;
}
