/*
 * Maps an exception from a failed link start to a presentation value, and separately handles an
 * active tunnel rate limit status.
 */
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IAppLinkStartErrorPresenter
{
    void PresentActiveRateLimit(TunnelRateLimitStatus status);
    AppLinkStartErrorPresentation Present(Exception exception);
}
