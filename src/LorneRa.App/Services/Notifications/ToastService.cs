using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Notifications;
using LorneRa.App.Models.Notifications;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.Notifications;

/// <summary>
/// Hands toasts to the toast host on the UI thread, so any thread may show one.
/// </summary>
public sealed class ToastService : IToastService
{
    private readonly ToastHostViewModel _toastHost;
    private readonly IUiDispatcher _uiDispatcher;

    public ToastService(ToastHostViewModel toastHost, IUiDispatcher uiDispatcher)
    {
        _toastHost = toastHost;
        _uiDispatcher = uiDispatcher;
    }

    public void Show(ToastRequest request)
    {
        _uiDispatcher.Post(() => _toastHost.Show(request));
    }
}
