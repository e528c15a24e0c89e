using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

/// <summary>
/// Asks for a link lifetime and returns the choice as a result; null means the dialog was cancelled.
/// </summary>
public interface ILinkLifetimeViewService
{
    Task<LinkLifetimeResult?> ShowAsync(LinkLifetimeRequest request);
}
