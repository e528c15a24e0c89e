/*
 * Gate for link starts: callers await EnterAsync and must dispose the handle it returns.
 */
namespace LorneRa.App.Interfaces.AppLinks;

public interface IAppLinkStartGate
{
    event EventHandler StateChanged;

    bool IsStartInProgress { get; }

    Task<IDisposable> EnterAsync(CancellationToken cancellationToken = default);
}
