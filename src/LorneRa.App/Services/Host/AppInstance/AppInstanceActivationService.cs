/*
 * Connects the single-instance coordinator to the tray popup: once started, every activation
 * request raised by the coordinator is posted to the UI dispatcher, which then shows the popup.
 * Start subscribes to the event before it starts the listener. Dispose only unsubscribes, and it
 * leaves the coordinator running and undisposed.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Tray;

namespace LorneRa.App.Services.Host.AppInstance;

public sealed class AppInstanceActivationService : IAppInstanceActivationService, IDisposable
{
    private readonly IAppInstanceCoordinator _instanceCoordinator;
    private readonly ITrayPopupService _popupService;
    private readonly IUiDispatcher _uiDispatcher;
    private bool _isStarted;

    public AppInstanceActivationService(
        IAppInstanceCoordinator instanceCoordinator,
        ITrayPopupService popupService,
        IUiDispatcher uiDispatcher)
    {
        _instanceCoordinator = instanceCoordinator;
        _popupService = popupService;
        _uiDispatcher = uiDispatcher;
    }

    public void Start()
    {
        if (_isStarted)
        {
            return;
        }

        _isStarted = true;
        _instanceCoordinator.ActivationRequested += OnActivationRequested;
        _instanceCoordinator.StartActivationListener();
    }

    public void Dispose()
    {
        if (!_isStarted)
        {
            return;
        }

        _instanceCoordinator.ActivationRequested -= OnActivationRequested;
        _isStarted = false;
    }

    private void OnActivationRequested()
    {
        // The coordinators raise the event from their listener task, so showing the popup is
        // handed to the UI dispatcher instead of being called directly.
        _uiDispatcher.Post(_popupService.Show);
    }
}
