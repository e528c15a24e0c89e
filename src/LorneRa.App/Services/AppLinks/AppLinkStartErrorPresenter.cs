using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Notifications;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Shows why a link did not start: Cloudflare's rate limit, a classified tunnel failure and the
/// three-link limit each have their own sheet; anything else becomes an error toast.
/// </summary>
public sealed class AppLinkStartErrorPresenter : IAppLinkStartErrorPresenter
{
    /// <summary>
    /// Shared by the tunnel-failure case and the toast fallback.
    /// </summary>
    private const string StartFailedTitle = "Could not start the link";

    private readonly ICloudflareRateLimitInfoService _rateLimitInfoService;
    private readonly ICloudflareTunnelErrorInfoService _tunnelErrorInfoService;
    private readonly ITunnelLimitInfoService _tunnelLimitInfoService;
    private readonly IToastService _toastService;

    public AppLinkStartErrorPresenter(
        ICloudflareRateLimitInfoService rateLimitInfoService,
        ICloudflareTunnelErrorInfoService tunnelErrorInfoService,
        ITunnelLimitInfoService tunnelLimitInfoService,
        IToastService toastService)
    {
        _rateLimitInfoService = rateLimitInfoService;
        _tunnelErrorInfoService = tunnelErrorInfoService;
        _tunnelLimitInfoService = tunnelLimitInfoService;
        _toastService = toastService;
    }

    /// <summary>
    /// Present also calls this for a CloudflareRateLimitException, so both paths open the same
    /// sheet.
    /// </summary>
    public void PresentActiveRateLimit(TunnelRateLimitStatus status)
    {
        _rateLimitInfoService.Show(status);
    }

    public AppLinkStartErrorPresentation Present(Exception exception)
    {
        // Each classified failure opens its own sheet and returns ShownInPanel true. Only an
        // exception matching none of the cases becomes a toast, and it returns false.
        switch (exception)
        {
            case CloudflareRateLimitException rateLimit:
                PresentActiveRateLimit(rateLimit.Status);
                return new AppLinkStartErrorPresentation("Cloudflare rate limit", rateLimit.Message, ShownInPanel: true);

            case TunnelSlotLimitExceededException slotLimit:
                _tunnelLimitInfoService.Show();
                return new AppLinkStartErrorPresentation("Tunnel limit reached", slotLimit.Message, ShownInPanel: true);

            case TunnelStartException startFailure:
                // Only the Cloudflare error code and the HTTP status reach the sheet. The
                // exception message goes into the returned presentation.
                var classification = startFailure.Classification;
                _tunnelErrorInfoService.Show(new CloudflareTunnelErrorInfoRequest
                {
                    ErrorCode = classification.CloudflareErrorCode,
                    HttpStatusCode = classification.HttpStatusCode,
                    HttpStatusText = classification.HttpStatusText
                });
                return new AppLinkStartErrorPresentation(StartFailedTitle, startFailure.Message, ShownInPanel: true);

            default:
                // The toast and the returned presentation carry the same title and message.
                _toastService.ShowError(StartFailedTitle, exception.Message);
                return new AppLinkStartErrorPresentation(StartFailedTitle, exception.Message, ShownInPanel: false);
        }
    }
}
