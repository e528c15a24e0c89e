/*
 * Disposable Linux instance lock that reports whether acquiring it succeeded.
 */
namespace LorneRa.App.Services.Host.AppInstance.Linux;

internal interface ILinuxAppInstanceLock : IDisposable
{
    bool TryAcquire();
}
