/*
 * Picks the single-instance coordinator for the current operating system. Windows gets the
 * mutex-and-pipe coordinator, Linux gets the file-lock-and-socket coordinator, and any other
 * system gets one shared no-op coordinator.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Services.Host.AppInstance.Linux;
using LorneRa.App.Services.Host.AppInstance.Windows;

namespace LorneRa.App.Services.Host.AppInstance;

public static class AppInstanceCoordinatorFactory
{
    public static IAppInstanceCoordinator Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsAppInstanceCoordinator();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxAppInstanceCoordinator();
        }

        return NoopAppInstanceCoordinator.Instance;
    }
}

/// <summary>
/// Fallback coordinator: every process claims to be primary, handlers added to the event are
/// discarded, and notifying completes at once, so nothing limits the app to one instance.
/// </summary>
public sealed class NoopAppInstanceCoordinator : IAppInstanceCoordinator
{
    public static NoopAppInstanceCoordinator Instance { get; } = new();

    private NoopAppInstanceCoordinator()
    {
    }

    public event Action? ActivationRequested
    {
        add { }
        remove { }
    }

    public bool TryBecomePrimaryInstance()
    {
        return true;
    }

    public void StartActivationListener()
    {
    }

    public Task NotifyPrimaryInstanceAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
