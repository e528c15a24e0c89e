using LorneRa.App.Models.Notifications;

namespace LorneRa.App.Interfaces.Notifications;

/// <summary>
/// Shows a toast described by the request.
/// </summary>
public interface IToastService
{
    void Show(ToastRequest request);
}
