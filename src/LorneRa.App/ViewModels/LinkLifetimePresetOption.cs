using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.ViewModels;

public sealed record LinkLifetimePresetOption(string Label, LinkLifetimePresetKind Kind)
{
    /// <summary>
    /// Item controls without a data template display ToString(), so this makes the option show its
    /// label.
    /// </summary>
    public override string ToString() => Label;
}
