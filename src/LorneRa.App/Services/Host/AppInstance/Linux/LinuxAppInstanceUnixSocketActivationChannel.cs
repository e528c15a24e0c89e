using System.IO;
using System.Net.Sockets;

namespace LorneRa.App.Services.Host.AppInstance.Linux;

/// <summary>
/// Activation over a UNIX domain socket: the primary binds the socket file and reads one line per
/// connection, and a later instance connects and writes "show".
/// </summary>
internal sealed class LinuxAppInstanceUnixSocketActivationChannel : ILinuxAppInstanceActivationChannel
{
    private readonly string _socketPath;
    private readonly TimeSpan _notifyRetryDelay = TimeSpan.FromMilliseconds(120);
    private Socket? _listener;
    private bool _isDisposed;

    public LinuxAppInstanceUnixSocketActivationChannel(string socketPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(socketPath);
        _socketPath = socketPath;
    }

    public void PreparePrimaryEndpoint()
    {
        ThrowIfDisposed();

        if (_listener is not null)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_socketPath)!);
        // Only the lock holder gets here, so a socket file still on disk was left by a primary that
        // died, and nobody listens on it.
        DeleteEndpoint();

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // Bound and listening from here on, so a launch that connects before ListenAsync starts
            // waits in the backlog instead of being refused.
            listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            listener.Listen(8);
        }
        catch
        {
            listener.Dispose();
            throw;
        }

        _listener = listener;
    }

    public async Task ListenAsync(Action activationRequested, CancellationToken cancellationToken)
    {
        var listener = _listener
            ?? throw new InvalidOperationException("The primary endpoint has not been prepared.");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var client = await listener.AcceptAsync(cancellationToken);
                await using var stream = new NetworkStream(client, ownsSocket: false);
                using var reader = new StreamReader(stream);
                // The line content is not checked; any connection counts as an activation request.
                await reader.ReadLineAsync(cancellationToken);
                activationRequested();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // Raised if the socket is closed during Dispose.
                break;
            }
            catch (Exception exception) when (exception is SocketException or IOException)
            {
                // Brief pause so a repeating socket error does not spin the loop.
                await DelayBeforeListeningAgainAsync(cancellationToken);
            }
        }
    }

    public async Task NotifyAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // 20 attempts 120 ms apart, about 2.4 s in all, covering a primary that holds the lock but
        // has not yet bound its socket.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await client.ConnectAsync(new UnixDomainSocketEndPoint(_socketPath), cancellationToken);
                await using var stream = new NetworkStream(client, ownsSocket: false);
                await using var writer = new StreamWriter(stream);
                await writer.WriteLineAsync("show");
                await writer.FlushAsync(cancellationToken);
                return;
            }
            catch (SocketException) when (attempt < 19)
            {
            }

            await Task.Delay(_notifyRetryDelay, cancellationToken);
        }
    }

    public void DeleteEndpoint()
    {
        try
        {
            if (File.Exists(_socketPath))
            {
                File.Delete(_socketPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _listener?.Dispose();
        _listener = null;
    }

    private static async Task DelayBeforeListeningAgainAsync(CancellationToken cancellationToken)
    {
        try
        {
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
