/*
 * Provides the Linux primary-instance lock. It holds a one-byte range lock on a lock file and
 * writes the owner's process id into that file. A static set of the paths held in this process
 * makes a second lock object for the same path fail before it opens the file. When an acquire
 * fails, the stream is closed and nulled so that a later TryAcquire can try again. Dispose unlocks
 * the file, removes the path from the set and closes the stream.
 */
using System.Collections.Generic;
using System.IO;

namespace LorneRa.App.Services.Host.AppInstance.Linux;

internal sealed class LinuxAppInstanceFileLock : ILinuxAppInstanceLock
{
    /// <summary>
    /// Shared by every lock object in the process; LockGate guards every read and write of
    /// OwnedLockPaths.
    /// </summary>
    private static readonly object LockGate = new();
    private static readonly HashSet<string> OwnedLockPaths = new();

    private readonly string _lockFilePath;
    private FileStream? _stream;
    private bool _ownsLock;
    private bool _isDisposed;

    public LinuxAppInstanceFileLock(string lockFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockFilePath);
        _lockFilePath = Path.GetFullPath(lockFilePath);
    }

    public bool TryAcquire()
    {
        ThrowIfDisposed();

        // A stream that is still open means an earlier call succeeded, because a failed call
        // always nulls the stream again.
        if (_stream is not null)
        {
            return _ownsLock;
        }

        lock (LockGate)
        {
            if (OwnedLockPaths.Contains(_lockFilePath))
            {
                return false;
            }
        }

        // The lock directory is created on demand. The file is opened with sharing, so other
        // processes can open it as well, and the range lock is what decides the winner.
        Directory.CreateDirectory(Path.GetDirectoryName(_lockFilePath)!);

        _stream = new FileStream(
            _lockFilePath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete);

        try
        {
            // Locks byte 0 only. A lock already held by another process shows up as an
            // IOException, which is caught below.
            _stream.Lock(0, 1);
            WriteOwnerProcessId();
            _ownsLock = true;

            lock (LockGate)
            {
                OwnedLockPaths.Add(_lockFilePath);
            }
        }
        catch (IOException)
        {
            DisposeStream();
        }
        catch (UnauthorizedAccessException)
        {
            DisposeStream();
        }

        return _ownsLock;
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        if (_ownsLock)
        {
            try
            {
                _stream?.Unlock(0, 1);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            lock (LockGate)
            {
                OwnedLockPaths.Remove(_lockFilePath);
            }
        }

        DisposeStream();
    }

    private void WriteOwnerProcessId()
    {
        if (_stream is null)
        {
            return;
        }

        // Replaces any earlier content, such as a stale id, with this process id and a newline,
        // and flushes it to disk.
        var content = Environment.ProcessId + Environment.NewLine;
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);

        _stream.SetLength(0);
        _stream.Write(bytes, 0, bytes.Length);
        _stream.Flush(true);
        _stream.Position = 0;
    }

    private void DisposeStream()
    {
        _stream?.Dispose();
        _stream = null;
        _ownsLock = false;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
