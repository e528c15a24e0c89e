/*
 * Severity levels for toast notifications.
 */
namespace LorneRa.App.Models.Notifications;

public enum ToastKind
{
    Success,
    Info,
    Warning,
    Error,
}
