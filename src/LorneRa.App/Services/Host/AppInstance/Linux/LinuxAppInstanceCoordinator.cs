/*
 * Runs single-instance coordination on Linux. A file lock decides which process is primary, and a
 * socket channel lets other processes ask that primary to activate. Callers first call
 * TryBecomePrimaryInstance. Only a process that won the lock prepares the endpoint and can start
 * the listener, whose callbacks are raised again as ActivationRequested. Losing processes call
 * NotifyPrimaryInstanceAsync instead. Dispose cancels the listener, deletes the endpoint only when
 * this process owns the lock, and then releases the channel and the lock.
 */
using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.Services.Host.AppInstance.Linux;

public sealed class LinuxAppInstanceCoordinator : IAppInstanceCoordinator
{
    private const string DefaultInstanceName = "LorneRa.SingleInstance";

    private readonly ILinuxAppInstanceLock _instanceLock;
    private readonly ILinuxAppInstanceActivationChannel _activationChannel;
    private CancellationTokenSource? _listenerCancellation;
    private Task? _listenerTask;
    private bool _ownsLock;
    private bool _isDisposed;

    public LinuxAppInstanceCoordinator()
        : this(DefaultInstanceName)
    {
    }

    public LinuxAppInstanceCoordinator(string instanceName)
        : this(instanceName, new LinuxAppInstancePathProvider())
    {
    }

    /// <summary>
    /// The lock path and the socket path both come from the same instance name, so all processes
    /// using that name compete for one lock file and reach one socket.
    /// </summary>
    internal LinuxAppInstanceCoordinator(string instanceName, ILinuxAppInstancePathProvider pathProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceName);

        var paths = pathProvider.GetPaths(instanceName);
        _instanceLock = new LinuxAppInstanceFileLock(paths.LockFilePath);
        _activationChannel = new LinuxAppInstanceUnixSocketActivationChannel(paths.SocketPath);
    }

    /// <summary>
    /// Uses the given lock and channel as they are and skips deriving any paths; Dispose still
    /// disposes both of them.
    /// </summary>
    internal LinuxAppInstanceCoordinator(
        ILinuxAppInstanceLock instanceLock,
        ILinuxAppInstanceActivationChannel activationChannel)
    {
        _instanceLock = instanceLock;
        _activationChannel = activationChannel;
    }

    public event Action? ActivationRequested;

    public bool TryBecomePrimaryInstance()
    {
        ThrowIfDisposed();

        // After a success, later calls return true without touching the lock. After a failure,
        // _ownsLock stays false, so the next call tries the lock again.
        if (_ownsLock)
        {
            return true;
        }

        _ownsLock = _instanceLock.TryAcquire();
        if (_ownsLock)
        {
            _activationChannel.PreparePrimaryEndpoint();
        }

        return _ownsLock;
    }

    public void StartActivationListener()
    {
        ThrowIfDisposed();

        // Losing processes and repeat calls do nothing, so each coordinator starts the listener at
        // most once.
        if (!_ownsLock || _listenerTask is not null)
        {
            return;
        }

        _listenerCancellation = new CancellationTokenSource();
        _listenerTask = Task.Run(() => _activationChannel.ListenAsync(
            OnActivationRequested,
            _listenerCancellation.Token));
    }

    public Task NotifyPrimaryInstanceAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _activationChannel.NotifyAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // The listener is cancelled but not awaited, and the endpoint and lock are released
        // straight after.
        _listenerCancellation?.Cancel();

        if (_ownsLock)
        {
            _activationChannel.DeleteEndpoint();
        }

        _listenerCancellation?.Dispose();
        _activationChannel.Dispose();
        _instanceLock.Dispose();
    }

    private void OnActivationRequested()
    {
        ActivationRequested?.Invoke();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
