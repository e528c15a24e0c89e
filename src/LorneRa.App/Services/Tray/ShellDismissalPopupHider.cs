/*
 * Hides the tray popup whenever the shell reports a dismissal. The constructor subscribes to the
 * notifier, each event posts the popup service's Hide through the UI dispatcher, and Dispose
 * unsubscribes.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Tray;

namespace LorneRa.App.Services.Tray;

public sealed class ShellDismissalPopupHider : IDisposable
{
    private readonly IShellDismissalNotifier _dismissalNotifier;
    private readonly ITrayPopupService _popupService;
    private readonly IUiDispatcher _uiDispatcher;
    private int _isDisposed;

    public ShellDismissalPopupHider(
        IShellDismissalNotifier dismissalNotifier,
        ITrayPopupService popupService,
        IUiDispatcher uiDispatcher)
    {
        _dismissalNotifier = dismissalNotifier;
        _popupService = popupService;
        _uiDispatcher = uiDispatcher;
        _dismissalNotifier.DismissalRequested += OnDismissalRequested;
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first Dispose call, from any thread, unsubscribe, so
        // repeated calls are harmless.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
            return;

        _dismissalNotifier.DismissalRequested -= OnDismissalRequested;
    }

    private void OnDismissalRequested(object sender, ShellDismissalRequestedEventArgs args)
    {
        _uiDispatcher.Post(_popupService.Hide);
    }
}
