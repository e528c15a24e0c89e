using LorneRa.Core.Interfaces.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery.Linux;

/// <summary>
/// Reads a process's name from /proc/&lt;pid&gt;/comm and its owner from the Uid line of
/// /proc/&lt;pid&gt;/status, named through /etc/passwd. A process of this user is interactive; one of
/// another account below uid 1000 (or nobody) counts as a system account. Linux has no separate
/// service flag here, so IsServiceProcess stays false.
/// </summary>
public sealed class LinuxProcessMetadataProvider : IProcessMetadataProvider
{
    private const int FirstRegularUserId = 1000;
    private const int NobodyUserId = 65534;

    private readonly ILinuxProcFileSystem _fileSystem;
    private readonly ILogger<LinuxProcessMetadataProvider> _logger;

    public LinuxProcessMetadataProvider(ILogger<LinuxProcessMetadataProvider> logger)
        : this(new LinuxProcFileSystem(), logger)
    {
    }

    internal LinuxProcessMetadataProvider(ILinuxProcFileSystem fileSystem, ILogger<LinuxProcessMetadataProvider> logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public ProcessMetadata? GetProcessMetadata(int processId)
    {
        var directory = $"/proc/{processId}";
        var userId = ReadUserId($"{directory}/status");
        if (!_fileSystem.DirectoryExists(directory) || userId is null)
        {
            _logger.LogDebug("Linux process metadata unavailable pid={ProcessId}", processId);
            return null;
        }

        var ownUserId = ReadUserId("/proc/self/status");
        var isOwnUser = userId == ownUserId;
        return new ProcessMetadata
        {
            ProcessId = processId,
            ProcessName = _fileSystem.TryReadAllText($"{directory}/comm").Trim(),
            UserName = FindUserName(userId.Value),
            IsServiceProcess = false,
            IsSystemAccount = !isOwnUser && (userId < FirstRegularUserId || userId == NobodyUserId),
            IsUserInteractiveProcess = isOwnUser
        };
    }

    private int? ReadUserId(string statusPath)
    {
        // "Uid:\t<real>\t<effective>\t<saved>\t<fs>"
        var uidLine = _fileSystem.TryReadAllText(statusPath)
            .Split('\n')
            .FirstOrDefault(line => line.StartsWith("Uid:", StringComparison.Ordinal));
        var fields = uidLine?.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
        return fields is { Length: > 1 } && int.TryParse(fields[1], out var userId) ? userId : null;
    }

    private string? FindUserName(int userId)
    {
        // "name:x:uid:gid:..."
        return _fileSystem.TryReadAllText("/etc/passwd")
            .Split('\n')
            .Select(line => line.Split(':'))
            .FirstOrDefault(fields => fields.Length > 2 && fields[2] == userId.ToString())
            ?[0];
    }
}
