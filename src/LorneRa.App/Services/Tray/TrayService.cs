/*
 * Puts a tray icon on screen whose clicks toggle the popup, and keeps its image in step with the
 * app icon service. Desktop shutdown requests and the popup's close and exit callbacks all lead
 * into one shutdown path. A close request is cancelled, the popup is shown and confirmation is
 * awaited. Once confirmed, the shell is hidden on the UI thread, and tunnels and custom-domain
 * sessions are cleaned up off it before the lifetime's Shutdown is posted back. Three int flags,
 * switched with Interlocked, stop disposal, confirmation and shutdown from running twice.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Icons;
using LorneRa.App.Interfaces.Tray;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;

namespace LorneRa.App.Services.Tray;

public sealed class TrayService : ITrayService, IDisposable
{
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly ITrayPopupService _popupService;
    private readonly IAppIconService _appIconService;
    private readonly ITunnelService _tunnelService;
    private readonly ICustomDomainSessionCleanupService _customDomainCleanupService;
    private readonly IShutdownConfirmationService _confirmationService;
    private readonly ShellDismissalPopupHider _shellDismissalPopupHider;
    private readonly TrayIcon _trayIcon;
    /// <summary>
    /// These flags hold 0 or 1; Interlocked.Exchange returns the old value, so only the caller that
    /// flips one from 0 to 1 goes on.
    /// </summary>
    private int _isDisposed;
    private int _isConfirmingShutdown;
    private int _isShuttingDown;

    public TrayService(
        IClassicDesktopStyleApplicationLifetime desktop,
        ITrayPopupService popupService,
        IAppIconService appIconService,
        ITunnelService tunnelService,
        ICustomDomainSessionCleanupService customDomainCleanupService,
        IShutdownConfirmationService confirmationService,
        ShellDismissalPopupHider shellDismissalPopupHider)
    {
        _desktop = desktop;
        _popupService = popupService;
        _appIconService = appIconService;
        _tunnelService = tunnelService;
        _customDomainCleanupService = customDomainCleanupService;
        _confirmationService = confirmationService;
        _shellDismissalPopupHider = shellDismissalPopupHider;
        _desktop.ShutdownRequested += OnShutdownRequested;
        _trayIcon = new TrayIcon
        {
            Icon = _appIconService.TrayIcon,
            ToolTipText = "LorneRa",
            IsVisible = true
        };
        _trayIcon.Clicked += OnTrayIconClicked;
        _appIconService.CurrentChanged += OnAppIconChanged;
        // Close passes a live app count and goes through confirmation; exit skips confirmation and
        // starts shutdown at once.
        _popupService.SetCloseApplication(CloseApplicationAsync, ExitApplicationAsync);
    }

    public void Dispose()
    {
        // A second call, for example from HideShellNow and then from the container, returns here.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
        {
            return;
        }

        _desktop.ShutdownRequested -= OnShutdownRequested;
        _trayIcon.Clicked -= OnTrayIconClicked;
        _appIconService.CurrentChanged -= OnAppIconChanged;
        _shellDismissalPopupHider.Dispose();
        _trayIcon.Dispose();
    }

    private void OnAppIconChanged(object? sender, EventArgs args)
    {
        _trayIcon.Icon = _appIconService.TrayIcon;
    }

    private void OnTrayIconClicked(object? sender, EventArgs args)
    {
        _popupService.Toggle();
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs args)
    {
        // Once shutdown has begun, the request is not cancelled, so the Shutdown posted by
        // StopTunnelsAndShutdownAsync can finish.
        if (_isShuttingDown == 1)
        {
            return;
        }

        // The request is cancelled at once because confirmation is asynchronous; the task is not
        // awaited.
        args.Cancel = true;
        _ = RequestShutdownAsync(_popupService.LiveAppCount);
    }

    private void BeginShutdown()
    {
        // An exit and a confirmed close can both reach here; only the first starts the hide and
        // the cleanup.
        if (Interlocked.Exchange(ref _isShuttingDown, 1) == 1)
        {
            return;
        }

        // Hiding is posted to the UI thread, and cleanup runs on the thread pool so it does not
        // block the UI.
        Dispatcher.UIThread.Post(HideShellNow);
        _ = Task.Run(StopTunnelsAndShutdownAsync);
    }

    private Task CloseApplicationAsync(int liveAppCount)
    {
        return RequestShutdownAsync(liveAppCount);
    }

    private Task ExitApplicationAsync()
    {
        BeginShutdown();
        return Task.CompletedTask;
    }

    private async Task RequestShutdownAsync(int liveAppCount)
    {
        // Skipped once shutdown has started or while another confirmation is pending. The finally
        // resets the flag, so a declined request allows a later one.
        if (_isShuttingDown == 1 || Interlocked.Exchange(ref _isConfirmingShutdown, 1) == 1)
        {
            return;
        }

        try
        {
            _popupService.Show();

            if (!await _confirmationService.ConfirmShutdownAsync(liveAppCount))
            {
                return;
            }

            BeginShutdown();
        }
        finally
        {
            Interlocked.Exchange(ref _isConfirmingShutdown, 0);
        }
    }

    private void HideShellNow()
    {
        _popupService.Hide();
        _trayIcon.IsVisible = false;
        // Unhooks the event handlers and disposes the tray icon before shutdown completes.
        Dispose();
    }

    private async Task StopTunnelsAndShutdownAsync()
    {
        try
        {
            // Tunnel stop and domain cleanup run at the same time; Shutdown is posted even if
            // either throws.
            await Task.WhenAll(
                _tunnelService.StopAllAsync(),
                _customDomainCleanupService.CleanupAllAsync());
        }
        finally
        {
            Dispatcher.UIThread.Post(() => _desktop.Shutdown());
        }
    }
}
