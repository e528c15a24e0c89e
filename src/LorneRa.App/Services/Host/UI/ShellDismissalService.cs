using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.Services.Host.UI;

/// <summary>
/// One instance backs both sides: a request made through IShellDismissalRequester is raised to the
/// IShellDismissalNotifier subscribers on the caller's thread.
/// </summary>
public sealed class ShellDismissalService : IShellDismissalRequester, IShellDismissalNotifier
{
    public event EventHandler<ShellDismissalRequestedEventArgs>? DismissalRequested;

    public void RequestDismissal(ShellDismissalRequest request)
    {
        DismissalRequested?.Invoke(this, new ShellDismissalRequestedEventArgs(request));
    }
}
