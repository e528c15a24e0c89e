using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;
using IPublicLinkReadinessService = LorneRa.Core.Interfaces.Tunnel.IPublicLinkReadinessService;
using PublicLinkVerificationFailureReason = LorneRa.Core.Models.Tunnel.PublicLinkVerificationFailureReason;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Checks one public link again and again until this device reaches it, the checking time runs
/// out, or Stop is called. Start raises VerificationStarted at once; each check raises
/// VerificationResultReceived; the first failed check sets pending; the end raises pending false
/// (if it was set) and VerificationCompleted with whether the link was verified. A stopped check
/// raises nothing more.
/// </summary>
public sealed class PublicLinkVerificationController : IPublicLinkVerificationController
{
    /// <summary>
    /// Waits between checks; the last one repeats. New quick-link names usually resolve within a
    /// minute, so checks are close together at first.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30)
    ];

    private static readonly TimeSpan CheckingTimeout = TimeSpan.FromMinutes(15);

    private readonly IPublicLinkReadinessService _readinessService;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _sync = new();
    private CancellationTokenSource? _cancellation;
    private bool _isDisposed;

    public PublicLinkVerificationController(
        IPublicLinkReadinessService readinessService,
        TimeProvider? timeProvider = null)
    {
        _readinessService = readinessService;
        // Tests can pass their own clock. Otherwise real time is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// A second Start stops the checks of the first request before it begins.
    /// </summary>
    public void Start(PublicLinkVerificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CancellationToken cancellationToken;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            CancelCurrent();
            _cancellation = new CancellationTokenSource();
            cancellationToken = _cancellation.Token;
        }

        _ = RunAsync(request, cancellationToken);
    }

    public void Stop()
    {
        lock (_sync)
        {
            CancelCurrent();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _isDisposed = true;
            CancelCurrent();
        }
    }

    private void CancelCurrent()
    {
        // The running loop only holds the token, which still reads as cancelled after Dispose.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private async Task RunAsync(
        PublicLinkVerificationRequest request,
        CancellationToken cancellationToken)
    {
        var publicUrl = request.PublicUrl;
        var readinessRequest = new PublicLinkReadinessRequest
        {
            PublicUrl = publicUrl,
            IsPasswordProtected = request.IsPasswordProtected
        };
        var startedAt = _timeProvider.GetTimestamp();
        var isPending = false;
        var isVerified = false;

        try
        {
            request.VerificationStarted?.Invoke(publicUrl);
            for (var attempt = 0; ; attempt++)
            {
                var result = await VerifyOnceAsync(readinessRequest, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                request.VerificationResultReceived?.Invoke(publicUrl, result);
                if (result.IsVerified)
                {
                    isVerified = true;
                    break;
                }

                if (!isPending)
                {
                    isPending = true;
                    request.VerificationPendingChanged?.Invoke(publicUrl, true);
                }

                if (_timeProvider.GetElapsedTime(startedAt) >= CheckingTimeout)
                {
                    break;
                }

                var delay = RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
                await Task.Delay(delay, _timeProvider, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isPending)
        {
            request.VerificationPendingChanged?.Invoke(publicUrl, false);
        }

        request.VerificationCompleted?.Invoke(publicUrl, isVerified);
    }

    /// <summary>
    /// The readiness service reports failures as results; an exception it throws anyway counts as
    /// an unverified check, so the loop keeps going.
    /// </summary>
    private async Task<PublicLinkVerificationResult> VerifyOnceAsync(
        PublicLinkReadinessRequest readinessRequest,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _readinessService.VerifyAsync(readinessRequest, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException ||
                                          !cancellationToken.IsCancellationRequested)
        {
            return PublicLinkVerificationResult.Unverified(
                PublicLinkVerificationFailureReason.UnexpectedError,
                "The link could not be checked from this device.",
                exception.Message,
                PublicLinkDnsResult.NotChecked);
        }
    }
}
