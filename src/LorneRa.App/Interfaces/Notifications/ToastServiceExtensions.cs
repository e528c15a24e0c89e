/*
 * Shorthand extensions that wrap a title and an optional message in a ToastRequest of a fixed kind
 * and pass it to IToastService.Show.
 */
using LorneRa.App.Models.Notifications;

namespace LorneRa.App.Interfaces.Notifications;

public static class ToastServiceExtensions
{
    /// <summary>
    /// The message defaults to null, so a toast can carry a title alone; the other three methods
    /// differ only in the ToastKind.
    /// </summary>
    public static void ShowSuccess(this IToastService toastService, string title, string? message = null)
    {
        toastService.Show(new ToastRequest(ToastKind.Success, title, message));
    }

    public static void ShowInfo(this IToastService toastService, string title, string? message = null)
    {
        toastService.Show(new ToastRequest(ToastKind.Info, title, message));
    }

    public static void ShowWarning(this IToastService toastService, string title, string? message = null)
    {
        toastService.Show(new ToastRequest(ToastKind.Warning, title, message));
    }

    public static void ShowError(this IToastService toastService, string title, string? message = null)
    {
        toastService.Show(new ToastRequest(ToastKind.Error, title, message));
    }
}
