using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;
using IPublicLinkReadinessService = LorneRa.Core.Interfaces.Tunnel.IPublicLinkReadinessService;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Runs the repeated link check of Core's PublicLinkHealthMonitor for one app link. The monitor's
/// pending flag marks each single check in flight; here pending means this device has not reached
/// the link yet: it turns on with the first failed check and off when the link is verified.
/// </summary>
public sealed class PublicLinkVerificationController : IPublicLinkVerificationController
{
    private readonly IPublicLinkHealthMonitor _monitor;

    public PublicLinkVerificationController(IPublicLinkReadinessService readinessService)
        : this(new PublicLinkHealthMonitor(readinessService, NullLogger<PublicLinkHealthMonitor>.Instance))
    {
    }

    internal PublicLinkVerificationController(IPublicLinkHealthMonitor monitor)
    {
        _monitor = monitor;
    }

    /// <summary>
    /// A second Start stops the checks of the first request, as the monitor does.
    /// </summary>
    public void Start(PublicLinkVerificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // One run's callbacks come one after another, so a plain flag is enough.
        var isPending = false;
        _monitor.Start(new PublicLinkHealthMonitorRequest
        {
            PublicUrl = request.PublicUrl,
            IsPasswordProtected = request.IsPasswordProtected,
            VerificationStarted = request.VerificationStarted,
            VerificationResultReceived = (publicUrl, result) =>
            {
                request.VerificationResultReceived?.Invoke(publicUrl, result);
                if (!result.IsVerified && !isPending)
                {
                    isPending = true;
                    request.VerificationPendingChanged?.Invoke(publicUrl, true);
                }
            },
            VerificationCompleted = (publicUrl, isVerified) =>
            {
                if (isPending)
                {
                    isPending = false;
                    request.VerificationPendingChanged?.Invoke(publicUrl, false);
                }

                request.VerificationCompleted?.Invoke(publicUrl, isVerified);
            }
        });
    }

    public void Stop()
    {
        _monitor.Stop();
    }

    public void Dispose()
    {
        _monitor.Dispose();
    }
}
