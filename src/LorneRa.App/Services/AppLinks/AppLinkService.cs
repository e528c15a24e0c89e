/*
 * Tracks each app's live link in a dictionary keyed by the app's stable key, and drives its start,
 * stop and settings edits. StartAsync passes through the start gate, runs cloudflared setup when
 * needed and publishes by the chosen mode. It then records the link and attaches an expiration
 * lease and a verification controller to it. Timer and verification callbacks arrive off the UI
 * thread and are posted back through the UI dispatcher, where IsCurrent discards any that belong
 * to a link already stopped or replaced. Every stop goes through StopLinkAsync, which routes to
 * the same service that started the link according to its mode.
 */
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Notifications;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.Setup;
using LorneRa.Hosting.Interfaces.Sharing;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Starts and stops each app's link: a random quick link through the public-link sessions, or a
/// custom URL through the custom URL flow. Starts wait their turn at the start gate, install
/// cloudflared first when it is missing, and carry the app's publish settings (password and
/// lifetime). A live link is then watched by a readiness check, and stopped when its lifetime ends.
/// </summary>
public sealed class AppLinkService : IAppLinkService
{
    private readonly IAppLinkStartGate _startGate;
    private readonly ICloudflareSetupService _setupService;
    private readonly IPublicLinkSessionService _publicLinkSessionService;
    private readonly ICustomUrlViewService _customUrlViewService;
    private readonly IAppPublishSessionSettingsStore _settingsStore;
    private readonly IPasswordProtectionViewService _passwordProtectionViewService;
    private readonly ILinkLifetimeViewService _linkLifetimeViewService;
    private readonly IPublicLinkExpirationScheduler _expirationScheduler;
    /// <summary>
    /// A factory rather than a single controller, because every live link runs its own readiness
    /// check and disposes it when it stops.
    /// </summary>
    private readonly Func<IPublicLinkVerificationController> _verificationControllerFactory;
    private readonly IPublicLinkInfoService _publicLinkInfoService;
    private readonly IQrCodeViewService _qrCodeViewService;
    private readonly IAppLinkStartErrorPresenter _startErrorPresenter;
    private readonly IReviewPromptService _reviewPromptService;
    private readonly IClipboardService _clipboardService;
    private readonly IBrowserService _browserService;
    private readonly IToastService _toastService;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IPublishedPortHistoryService _publishedPortHistoryService;
    /// <summary>
    /// One entry per app with a live link; the ordinal comparer treats keys differing only in case
    /// as different apps.
    /// </summary>
    private readonly Dictionary<string, LiveLink> _links = new(StringComparer.Ordinal);

    public AppLinkService(
        IAppLinkStartGate startGate,
        ICloudflareSetupService setupService,
        IPublicLinkSessionService publicLinkSessionService,
        ICustomUrlViewService customUrlViewService,
        IAppPublishSessionSettingsStore settingsStore,
        IPasswordProtectionViewService passwordProtectionViewService,
        ILinkLifetimeViewService linkLifetimeViewService,
        IPublicLinkExpirationScheduler expirationScheduler,
        Func<IPublicLinkVerificationController> verificationControllerFactory,
        IPublicLinkInfoService publicLinkInfoService,
        IQrCodeViewService qrCodeViewService,
        IAppLinkStartErrorPresenter startErrorPresenter,
        IReviewPromptService reviewPromptService,
        IClipboardService clipboardService,
        IBrowserService browserService,
        IToastService toastService,
        IUiDispatcher uiDispatcher,
        IPublishedPortHistoryService publishedPortHistoryService)
    {
        _startGate = startGate;
        _setupService = setupService;
        _publicLinkSessionService = publicLinkSessionService;
        _customUrlViewService = customUrlViewService;
        _settingsStore = settingsStore;
        _passwordProtectionViewService = passwordProtectionViewService;
        _linkLifetimeViewService = linkLifetimeViewService;
        _expirationScheduler = expirationScheduler;
        _verificationControllerFactory = verificationControllerFactory;
        _publicLinkInfoService = publicLinkInfoService;
        _qrCodeViewService = qrCodeViewService;
        _startErrorPresenter = startErrorPresenter;
        _reviewPromptService = reviewPromptService;
        _clipboardService = clipboardService;
        _browserService = browserService;
        _toastService = toastService;
        _uiDispatcher = uiDispatcher;
        _publishedPortHistoryService = publishedPortHistoryService;
    }

    public event Action<string>? LinkChanged;

    public AppLinkState? GetLink(string stableKey)
    {
        // A fresh record is built on each call, so callers hold a snapshot that does not follow
        // later changes to IsCheckPending or the lifetime; ExpiresAtUtc is null when no lease is
        // scheduled.
        return _links.TryGetValue(stableKey, out var link)
            ? new AppLinkState(
                link.Port,
                link.Mode,
                link.PublicUrl,
                link.IsCheckPending,
                link.ExpirationLease?.ExpiresAtUtc)
            : null;
    }

    public AppPublishSessionSettings GetSettings(string stableKey)
    {
        return _settingsStore.Get(stableKey);
    }

    public async Task<bool> StartAsync(LocalApp app, AppPublishMode mode)
    {
        var stableKey = LocalAppIdentity.GetStableKey(app);
        // An app that already has a live link reports success at once, without waiting at the gate
        // or publishing a second time.
        if (_links.ContainsKey(stableKey))
        {
            return true;
        }

        try
        {
            // The gate entry is held until the try block ends, so setup, publishing and recording
            // the port all finish before the next queued start gets through.
            using var entry = await _startGate.EnterAsync();
            if (_setupService.IsSetupRequired)
            {
                await _setupService.SetupAsync();
            }

            // The same settings feed the tunnel request, the lifetime schedule and whether the
            // readiness check treats the link as password protected.
            var settings = _settingsStore.Get(stableKey);
            var publicUrl = mode == AppPublishMode.CustomUrl
                ? await StartCustomUrlAsync(app, stableKey, settings)
                : await StartRandomUrlAsync(app, settings);
            if (string.IsNullOrWhiteSpace(publicUrl))
            {
                // The custom URL flow was closed without publishing.
                return false;
            }

            var link = new LiveLink(app.Port, mode, publicUrl);
            // The link is stored before its lease and check start, so IsCurrent already recognises
            // it when their first callbacks arrive.
            _links[stableKey] = link;
            ScheduleExpiration(stableKey, link, settings.LinkLifetime);
            StartVerification(stableKey, link, settings.PasswordProtection.IsEnabled);
            _reviewPromptService.RecordSuccessfulPublicLinkStart();
            await _publishedPortHistoryService.RecordPublishedPortAsync(app.Port);
            return true;
        }
        catch (OperationCanceledException) when (mode == AppPublishMode.CustomUrl)
        {
            // The custom URL flow was closed before it published.
            return false;
        }
        catch (Exception exception)
        {
            // Any other failure, including one from setup or a random-link start, is handed to the
            // start-error presenter for display.
            _startErrorPresenter.Present(exception);
            return false;
        }
    }

    public async Task StopAsync(LocalApp app)
    {
        var stableKey = LocalAppIdentity.GetStableKey(app);
        // Stopping an app with no live link, or one already stopped by its lifetime, does nothing.
        if (!_links.TryGetValue(stableKey, out var link))
        {
            return;
        }

        await StopLinkAsync(stableKey, link);
    }

    public void Forget(LocalApp app)
    {
        var stableKey = LocalAppIdentity.GetStableKey(app);
        // The settings are cleared even when the app has no live link, so nothing of them remains
        // for that key.
        _settingsStore.Clear(stableKey);
        if (_links.TryGetValue(stableKey, out var link))
        {
            // The stop is not awaited because Forget is synchronous; StopLinkAsync shows a failed
            // stop as a toast rather than throwing it.
            _ = StopLinkAsync(stableKey, link);
        }
    }

    public async Task EditPasswordProtectionAsync(LocalApp app)
    {
        var stableKey = LocalAppIdentity.GetStableKey(app);
        var settings = _settingsStore.Get(stableKey);
        var result = await _passwordProtectionViewService.ShowAsync(new PasswordProtectionRequest
        {
            Port = app.Port,
            CurrentProtection = settings.PasswordProtection,
            CurrentPassword = settings.RuntimePassword
        });
        // The dialog completes with null when it is cancelled.
        if (result is null)
        {
            return;
        }

        // Saved before the live-link check, so an app without a link starts its next link with the
        // new protection.
        _settingsStore.Save(stableKey, settings with
        {
            PasswordProtection = result.Protection,
            RuntimePassword = result.Password
        });

        if (!_links.TryGetValue(stableKey, out var link))
        {
            return;
        }

        try
        {
            // The update goes to whichever service started the link, chosen by the mode recorded
            // in LiveLink rather than by the app's current publish mode.
            if (link.Mode == AppPublishMode.CustomUrl)
            {
                await _customUrlViewService.UpdatePasswordProtectionAsync(link.Port, result.Protection);
            }
            else
            {
                await _publicLinkSessionService.UpdatePasswordProtectionAsync(link.Port, result.Protection);
            }
        }
        catch (Exception exception)
        {
            // The new settings stay saved even when applying them to the live link fails.
            _toastService.ShowError("Could not update the password", exception.Message);
        }
    }

    public async Task EditLinkLifetimeAsync(LocalApp app)
    {
        var stableKey = LocalAppIdentity.GetStableKey(app);
        var settings = _settingsStore.Get(stableKey);
        var result = await _linkLifetimeViewService.ShowAsync(new LinkLifetimeRequest
        {
            Port = app.Port,
            CurrentSettings = settings.LinkLifetime
        });
        // The dialog completes with null when it is cancelled.
        if (result is null)
        {
            return;
        }

        _settingsStore.Save(stableKey, settings with { LinkLifetime = result.Settings });
        if (_links.TryGetValue(stableKey, out var link))
        {
            // Only a live link is rescheduled; otherwise the saved lifetime takes effect at the
            // app's next start.
            ScheduleExpiration(stableKey, link, result.Settings);
        }
    }

    public async Task<bool> CopyLinkAsync(string publicUrl)
    {
        try
        {
            await _clipboardService.CopyAsync(publicUrl);
            return true;
        }
        catch (Exception exception)
        {
            _toastService.ShowError("Could not copy the link", exception.Message);
            return false;
        }
    }

    public Task OpenAsync(string url)
    {
        // Errors from the browser service are not caught here and reach the caller.
        return _browserService.OpenAsync(url);
    }

    public void ShowQrCode(LocalApp app, string publicUrl)
    {
        _qrCodeViewService.Show(new QrCodeRequest
        {
            PublicUrl = publicUrl,
            Port = app.Port,
            AppName = app.Name
        });
    }

    public void ShowLinkInfo(string publicUrl)
    {
        _publicLinkInfoService.Show(new PublicLinkInfoRequest { PublicUrl = publicUrl });
    }

    private async Task<string> StartRandomUrlAsync(LocalApp app, AppPublishSessionSettings settings)
    {
        var result = await _publicLinkSessionService.StartAsync(new TunnelRequest
        {
            Port = app.Port,
            OriginUrl = app.ShareUrl,
            Fingerprint = app.Fingerprint,
            AllowInvalidOriginCertificate = app.AllowInvalidOriginCertificate,
            PasswordProtection = settings.PasswordProtection
        });
        return result.PublicUrl;
    }

    /// <summary>
    /// The custom URL flow answers with an empty URL when it is closed without publishing.
    /// </summary>
    private async Task<string> StartCustomUrlAsync(LocalApp app, string stableKey, AppPublishSessionSettings settings)
    {
        var result = await _customUrlViewService.ShowAsync(new CustomUrlRequest
        {
            StableKey = stableKey,
            AppName = app.Name,
            OriginUrl = app.ShareUrl,
            Port = app.Port,
            PasswordProtection = settings.PasswordProtection,
            AllowInvalidOriginCertificate = app.AllowInvalidOriginCertificate,
            Fingerprint = app.Fingerprint
        });
        return result.PublicUrl;
    }

    /// <summary>
    /// The link leaves the list before its tunnel is asked to stop, so a second stop (the user and
    /// the lifetime at once) finds nothing left to do.
    /// </summary>
    private async Task StopLinkAsync(string stableKey, LiveLink link)
    {
        _links.Remove(stableKey);
        // Disposing ends the link's lease and readiness check, so no later expiry or check report
        // acts on it.
        link.Dispose();
        // The link-info sheet and QR code for this URL are closed before the tunnel is stopped.
        _publicLinkInfoService.Hide(link.PublicUrl);
        _qrCodeViewService.Hide(link.PublicUrl);
        try
        {
            if (link.Mode == AppPublishMode.CustomUrl)
            {
                await _customUrlViewService.StopAsync(link.Port);
            }
            else
            {
                await _publicLinkSessionService.DeactivateAsync(link.Port);
            }
        }
        catch (Exception exception)
        {
            _toastService.ShowError("Could not stop the link", exception.Message);
        }
    }

    /// <summary>
    /// Replaces any earlier lifetime of the link; a disabled lifetime leaves it without one.
    /// </summary>
    private void ScheduleExpiration(string stableKey, LiveLink link, LinkLifetimeSettings lifetime)
    {
        // The old lease is disposed first, so an earlier expiry cannot fire after the lifetime has
        // been changed or turned off.
        link.ExpirationLease?.Dispose();
        link.ExpirationLease = lifetime.IsEnabled
            ? _expirationScheduler.Schedule(
                lifetime.ExpirationPolicy,
                cancellationToken =>
                {
                    // The scheduler calls back on a timer thread; the stop runs on the UI thread
                    // like every other stop.
                    _uiDispatcher.Post(() => _ = ExpireAsync(stableKey, link));
                    // The callback completes at once; the stop itself runs later on the UI thread
                    // and the scheduler does not wait for it.
                    return Task.CompletedTask;
                })
            : null;
    }

    private async Task ExpireAsync(string stableKey, LiveLink link)
    {
        // A link already stopped by the user, or replaced by a new start for the same app, is left
        // alone.
        if (!IsCurrent(stableKey, link))
        {
            return;
        }

        await StopLinkAsync(stableKey, link);
        _toastService.ShowInfo("Link expired", $"The public link for port {link.Port} has ended.");
        // The row did not ask for this stop, so it is told through LinkChanged to refresh.
        LinkChanged?.Invoke(stableKey);
    }

    private void StartVerification(string stableKey, LiveLink link, bool isPasswordProtected)
    {
        var controller = _verificationControllerFactory();
        // Stored on the link so that disposing the link also ends this check.
        link.Verification = controller;
        // The check reports from background threads; each report is applied on the UI thread.
        controller.Start(new PublicLinkVerificationRequest
        {
            PublicUrl = link.PublicUrl,
            IsPasswordProtected = isPasswordProtected,
            VerificationPendingChanged = (_, isPending) =>
                _uiDispatcher.Post(() => SetCheckPending(stableKey, link, isPending)),
            VerificationCompleted = (_, isVerified) =>
                _uiDispatcher.Post(() => SetCheckPending(stableKey, link, !isVerified))
        });
    }

    /// <summary>
    /// Once this device reaches the link, the "still checking" sheet for it has nothing left to say
    /// and closes.
    /// </summary>
    private void SetCheckPending(string stableKey, LiveLink link, bool isPending)
    {
        // Example: a pending report of true sets the flag and raises LinkChanged, a repeated true
        // is ignored, and a later completion with isVerified true clears the flag, closes the info
        // sheet and raises LinkChanged again.
        if (!IsCurrent(stableKey, link) || link.IsCheckPending == isPending)
        {
            return;
        }

        link.IsCheckPending = isPending;
        if (!isPending)
        {
            _publicLinkInfoService.Hide(link.PublicUrl);
        }

        LinkChanged?.Invoke(stableKey);
    }

    private bool IsCurrent(string stableKey, LiveLink link)
    {
        // Matching by reference, not by key alone, makes a late report from an earlier link of the
        // same app do nothing.
        return _links.TryGetValue(stableKey, out var current) && ReferenceEquals(current, link);
    }

    /// <summary>
    /// Mutable per-link state read by GetLink; IsCheckPending starts false, so a link shows as
    /// reachable until its check first reports pending.
    /// </summary>
    private sealed class LiveLink : IDisposable
    {
        public LiveLink(int port, AppPublishMode mode, string publicUrl)
        {
            Port = port;
            Mode = mode;
            PublicUrl = publicUrl;
        }

        public int Port { get; }

        public AppPublishMode Mode { get; }

        public string PublicUrl { get; }

        public bool IsCheckPending { get; set; }

        public IPublicLinkExpirationLease? ExpirationLease { get; set; }

        public IPublicLinkVerificationController? Verification { get; set; }

        public void Dispose()
        {
            ExpirationLease?.Dispose();
            // Both fields are nulled, so a second Dispose finds nothing left to dispose.
            ExpirationLease = null;
            Verification?.Dispose();
            Verification = null;
        }
    }
}
