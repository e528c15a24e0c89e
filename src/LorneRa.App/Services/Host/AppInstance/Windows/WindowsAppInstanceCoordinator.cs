/*
 * Runs single-instance coordination on Windows. A session-local named mutex chooses the primary
 * process, and other processes send a one-line request to it over a named pipe.
 * StartActivationListener does nothing until TryBecomePrimaryInstance has succeeded. After that,
 * the listener loops, serves one pipe connection at a time, and raises ActivationRequested once
 * per connection on a background task. A static set of held mutex names makes a second coordinator
 * in the same process lose at once, because WaitOne would succeed again on the thread that already
 * owns the mutex.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.Services.Host.AppInstance.Windows;

public sealed class WindowsAppInstanceCoordinator : IAppInstanceCoordinator
{
    private const string DefaultInstanceName = "LorneRa.SingleInstance";
    private static readonly object InstanceGate = new();
    private static readonly HashSet<string> OwnedMutexNames = new();

    private readonly string _mutexName;
    private readonly string _pipeName;
    /// <summary>
    /// Worst case for a notify: 20 connect attempts of up to 250 ms each plus 19 pauses of 120 ms,
    /// which is 5000 + 2280 = 7280 ms before the last failure is thrown.
    /// </summary>
    private readonly TimeSpan _notifyRetryDelay = TimeSpan.FromMilliseconds(120);
    private Mutex? _mutex;
    private CancellationTokenSource? _listenerCancellation;
    private Task? _listenerTask;
    private bool _ownsMutex;
    private bool _isDisposed;

    public WindowsAppInstanceCoordinator()
        : this(DefaultInstanceName)
    {
    }

    public WindowsAppInstanceCoordinator(string instanceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceName);

        // The Local\ prefix scopes the mutex to the current session, so another logged-on session
        // can run its own primary.
        _mutexName = $"Local\\{instanceName}";
        _pipeName = $"{instanceName}.Activation";
    }

    public event Action? ActivationRequested;

    public bool TryBecomePrimaryInstance()
    {
        ThrowIfDisposed();

        // Once a mutex has been created, its first result stands, so a coordinator that lost never
        // tries again.
        if (_mutex is not null)
        {
            return _ownsMutex;
        }

        lock (InstanceGate)
        {
            if (OwnedMutexNames.Contains(_mutexName))
            {
                return false;
            }
        }

        // The mutex is created without ownership and then claimed with a zero-timeout WaitOne, so
        // this call never blocks.
        _mutex = new Mutex(false, _mutexName);

        try
        {
            _ownsMutex = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner exited without releasing it. The wait
            // still grants ownership, so this process becomes primary.
            _ownsMutex = true;
        }

        if (_ownsMutex)
        {
            lock (InstanceGate)
            {
                OwnedMutexNames.Add(_mutexName);
            }
        }

        return _ownsMutex;
    }

    public void StartActivationListener()
    {
        ThrowIfDisposed();

        // Losing processes and repeat calls return here, so at most one listener runs per
        // coordinator.
        if (!_ownsMutex || _listenerTask is not null)
        {
            return;
        }

        _listenerCancellation = new CancellationTokenSource();
        _listenerTask = Task.Run(() => ListenForActivationAsync(_listenerCancellation.Token));
    }

    public async Task NotifyPrimaryInstanceAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // The when filters apply only to attempts 0 to 18, so a timeout or IO failure on attempt
        // 19 reaches the caller instead of being swallowed.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await using var client = new NamedPipeClientStream(
                    ".",
                    _pipeName,
                    PipeDirection.Out,
                    PipeOptions.Asynchronous);

                // Throws TimeoutException after 250 ms when no server pipe is waiting, for example
                // before the primary starts listening or between two of its connections.
                await client.ConnectAsync(250, cancellationToken);
                await using var writer = new StreamWriter(client);
                // The listener discards the line it reads, so any line counts as an activation.
                await writer.WriteLineAsync("show");
                await writer.FlushAsync(cancellationToken);
                return;
            }
            catch (TimeoutException) when (attempt < 19)
            {
            }
            catch (IOException) when (attempt < 19)
            {
            }

            await Task.Delay(_notifyRetryDelay, cancellationToken);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Cancelling ends a pending WaitForConnectionAsync, which stops the listener loop.
        _listenerCancellation?.Cancel();

        try
        {
            if (_ownsMutex)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, such as when Dispose runs on a different thread from
                // TryBecomePrimaryInstance. That exception is swallowed, and the name is still
                // removed below.
                _mutex?.ReleaseMutex();
            }
        }
        catch (ApplicationException)
        {
        }

        if (_ownsMutex)
        {
            lock (InstanceGate)
            {
                OwnedMutexNames.Remove(_mutexName);
            }
        }

        _listenerCancellation?.Dispose();
        _mutex?.Dispose();
    }

    private async Task ListenForActivationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Only one server instance is allowed, and each one is created for a single
                // connection and disposed after the read. A client that arrives in between finds
                // no server and retries.
                await using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(cancellationToken);

                using var reader = new StreamReader(server);
                await reader.ReadLineAsync(cancellationToken);
                // Raised on the listener's background task, not on the UI thread.
                ActivationRequested?.Invoke();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // After an IO failure, such as a client breaking the pipe, the loop waits 200 ms
                // and then creates a fresh server.
                await DelayBeforeListeningAgainAsync(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    private static async Task DelayBeforeListeningAgainAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is swallowed here, and the while condition then sees the cancelled
            // token and ends the loop.
            await Task.Delay(200, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
