/*
 * Sends a shell dismissal request described by a request object.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IShellDismissalRequester
{
    void RequestDismissal(ShellDismissalRequest request);
}
