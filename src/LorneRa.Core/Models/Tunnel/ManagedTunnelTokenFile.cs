namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A token file on disk; disposing it deletes the file.
/// </summary>
public sealed class ManagedTunnelTokenFile : IAsyncDisposable
{
    private readonly Func<string, ValueTask> _deleteAsync;
    private int _disposed;

    public ManagedTunnelTokenFile(string path, Func<string, ValueTask> deleteAsync)
    {
        Path = path;
        _deleteAsync = deleteAsync;
    }

    public string Path { get; }

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _disposed, 1) == 0
            ? _deleteAsync(Path)
            : ValueTask.CompletedTask;
}
