/*
 * Writes a tunnel token to its own UTF-8 text file under the app data runtime folder, and removes
 * such files again. CreateAsync creates the folder and tries to restrict its permissions. It then
 * sweeps out token files last written five or more minutes ago, writes the trimmed token to a new
 * file, and tries to restrict that file as well. The returned handle carries the path and a delete
 * callback that logs file errors instead of throwing. Failures of permission hardening, folder
 * scanning, timestamp reads and deletes are logged as warnings and do not stop the caller.
 */
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Host.Tunnel;

public sealed class ManagedTunnelTokenFileService : IManagedTunnelTokenFileService
{
    internal const string RuntimeDirectoryName = "runtime";
    internal const string ManagedTunnelDirectoryName = "managed-tunnels";
    internal const string FilePrefix = "managed-tunnel-token-";
    internal const string FileExtension = ".txt";
    /// <summary>
    /// Cleanup deletes a file when its last write is at or before now minus this age. For example,
    /// at 12:10 UTC a file written at 12:05 is deleted and one written at 12:06 is kept.
    /// </summary>
    internal static readonly TimeSpan StaleFileAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Passing false means no byte-order mark is emitted, so the file holds exactly the encoded
    /// token bytes.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    private readonly IAppDataPathProvider _appDataPathProvider;
    private readonly IManagedTunnelTokenFilePermissionService _permissionService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ManagedTunnelTokenFileService> _logger;

    public ManagedTunnelTokenFileService(
        IAppDataPathProvider appDataPathProvider,
        IManagedTunnelTokenFilePermissionService permissionService,
        TimeProvider timeProvider,
        ILogger<ManagedTunnelTokenFileService> logger)
    {
        _appDataPathProvider = appDataPathProvider;
        _permissionService = permissionService;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async ValueTask<ManagedTunnelTokenFile> CreateAsync(string tunnelToken, CancellationToken cancellationToken = default)
    {
        // Blank and whitespace-only tokens are rejected here, so the trimmed text written below is
        // never empty.
        if (string.IsNullOrWhiteSpace(tunnelToken))
        {
            throw new ArgumentException("Tunnel token is required.", nameof(tunnelToken));
        }

        var directory = GetRuntimeDirectory();
        Directory.CreateDirectory(directory);
        TrySecureDirectory(directory);
        // The sweep runs before the new file exists, so it cannot remove the file about to be
        // created. Cancellation raised here throws before anything is written.
        await CleanupStaleFilesAsync(cancellationToken).ConfigureAwait(false);

        // The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh name of
        // the form managed-tunnel-token-<32 hex>.txt. That name matches the pattern the cleanup
        // scans for.
        var path = Path.Combine(directory, FilePrefix + Guid.NewGuid().ToString("N") + FileExtension);
        // Surrounding whitespace and newlines are dropped before writing. The redactor trims the
        // token the same way before searching for it.
        await File.WriteAllTextAsync(path, tunnelToken.Trim(), Utf8NoBom, cancellationToken).ConfigureAwait(false);
        // If hardening fails, the file stays in place and is still returned. Only the file name,
        // not the full path, goes into the log.
        try
        {
            _permissionService.SecureFile(path);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Managed tunnel token file permissions could not be hardened fileName={FileName}", Path.GetFileName(path));
        }

        // The handle receives DeleteFileBestEffortAsync as its delete callback, and that method
        // logs file errors rather than rethrowing them.
        return new ManagedTunnelTokenFile(path, DeleteFileBestEffortAsync);
    }

    private void TrySecureDirectory(string directory)
    {
        try
        {
            _permissionService.SecureDirectory(directory);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Managed tunnel token runtime directory permissions could not be hardened directoryName={DirectoryName}", Path.GetFileName(directory));
        }
    }

    public async Task CleanupStaleFilesAsync(CancellationToken cancellationToken = default)
    {
        var directory = GetRuntimeDirectory();
        // A folder that has never been created holds no token files, so there is nothing to sweep.
        if (!Directory.Exists(directory))
        {
            return;
        }

        string[] candidates;
        try
        {
            // The matches are copied into an array before any deletes happen, so removing files
            // does not disturb the enumeration. The pattern only matches names with the token
            // prefix and the .txt extension.
            candidates = Directory.EnumerateFiles(directory, FilePrefix + "*" + FileExtension).ToArray();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Managed tunnel token runtime directory could not be scanned directoryName={DirectoryName}", Path.GetFileName(directory));
            return;
        }

        // "Now" comes from the injected TimeProvider. The cutoff becomes a UTC DateTime so it can
        // be compared directly with File.GetLastWriteTimeUtc.
        var staleCutoff = _timeProvider.GetUtcNow().Subtract(StaleFileAge);
        var cutoff = staleCutoff.UtcDateTime;
        foreach (var candidate in candidates)
        {
            // Cancellation is checked once per file, so a cancelled sweep may already have deleted
            // some files.
            cancellationToken.ThrowIfCancellationRequested();
            DateTime lastWrite;
            try
            {
                lastWrite = File.GetLastWriteTimeUtc(candidate);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Managed tunnel token file metadata could not be read fileName={FileName}", Path.GetFileName(candidate));
                // A file whose timestamp cannot be read is skipped and left on disk.
                continue;
            }

            // The comparison is inclusive, so a file exactly five minutes old counts as stale.
            if (lastWrite <= cutoff)
            {
                await DeleteFileBestEffortAsync(candidate).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The path is the app data directory followed by runtime/managed-tunnels.
    /// </summary>
    internal string GetRuntimeDirectory() =>
        Path.Combine(_appDataPathProvider.GetAppDataDirectory(), RuntimeDirectoryName, ManagedTunnelDirectoryName);

    /// <summary>
    /// The work is synchronous, and the method returns an already completed ValueTask. Any
    /// exception from the existence check or the delete is logged with the file name only.
    /// </summary>
    private ValueTask DeleteFileBestEffortAsync(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Managed tunnel token file cleanup failed fileName={FileName}", Path.GetFileName(path));
        }

        return ValueTask.CompletedTask;
    }
}
