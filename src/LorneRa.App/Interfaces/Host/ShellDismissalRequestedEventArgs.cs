/*
 * Event data that hands a ShellDismissalRequest to subscribers of a dismissal event.
 */
namespace LorneRa.App.Interfaces.Host;

public sealed class ShellDismissalRequestedEventArgs : EventArgs
{
    public ShellDismissalRequestedEventArgs(ShellDismissalRequest request)
    {
        Request = request;
    }

    public ShellDismissalRequest Request { get; }
}
