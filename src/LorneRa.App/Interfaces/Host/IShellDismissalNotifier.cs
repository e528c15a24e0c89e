/*
 * Raises DismissalRequested so listeners can react to shell dismissal requests.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IShellDismissalNotifier
{
    event EventHandler<ShellDismissalRequestedEventArgs> DismissalRequested;
}
