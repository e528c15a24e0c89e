/*
 * Lets a process try to claim primary instance status, listen for activation, or notify the
 * primary, which raises ActivationRequested.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IAppInstanceCoordinator : IDisposable
{
    event Action ActivationRequested;

    bool TryBecomePrimaryInstance();
    void StartActivationListener();
    Task NotifyPrimaryInstanceAsync(CancellationToken cancellationToken = default);
}
