using System.Globalization;
using System.Net;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery.Linux;

/// <summary>
/// Reads TCP listeners from /proc/net/tcp and /proc/net/tcp6 and finds each socket's owner by its
/// inode in /proc/&lt;pid&gt;/fd. Sockets of other users' processes are not readable without root,
/// so their ports come back without a Process.
/// </summary>
public sealed class LinuxListeningPortProvider : IListeningPortProvider
{
    private const string ListenState = "0A";
    private static readonly string[] TcpTables = ["/proc/net/tcp", "/proc/net/tcp6"];

    private readonly ILinuxProcFileSystem _fileSystem;
    private readonly ILogger<LinuxListeningPortProvider> _logger;

    public LinuxListeningPortProvider(ILogger<LinuxListeningPortProvider> logger)
        : this(new LinuxProcFileSystem(), logger)
    {
    }

    internal LinuxListeningPortProvider(ILinuxProcFileSystem fileSystem, ILogger<LinuxListeningPortProvider> logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public IReadOnlyList<PortInfo> GetListeningPorts()
    {
        var listeners = new List<(IPAddress Address, int Port, string Inode)>();
        foreach (var table in TcpTables)
        {
            string[] lines;
            try
            {
                lines = _fileSystem.ReadAllLines(table);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // tcp6 is missing when IPv6 is off.
                _logger.LogDebug("Linux TCP table unreadable path={Path} error={Error}", table, ex.GetType().Name);
                continue;
            }

            foreach (var line in lines.Skip(1))
            {
                if (TryParseListener(line, out var listener))
                {
                    listeners.Add(listener);
                }
            }
        }

        var owners = FindSocketOwners(listeners.Select(listener => listener.Inode).ToHashSet(StringComparer.Ordinal));
        return listeners
            .Select(listener => (PortInfo)new ListeningPortInfo
            {
                Port = listener.Port,
                Address = listener.Address,
                Process = owners.TryGetValue(listener.Inode, out var processId)
                    ? new ProcessMetadata { ProcessId = processId }
                    : null
            })
            .ToList();
    }

    /// <summary>
    /// A row reads "sl local rem st tx:rx tr:when retrnsmt uid timeout inode ...". The local address
    /// is the kernel's in-memory address printed as 32-bit words in host byte order; the port is
    /// big-endian hex.
    /// </summary>
    internal static bool TryParseListener(string line, out (IPAddress Address, int Port, string Inode) listener)
    {
        listener = default;
        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 10 || fields[3] != ListenState)
        {
            return false;
        }

        var local = fields[1].Split(':');
        if (local.Length != 2
            || !int.TryParse(local[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var port)
            || local[0].Length is not (8 or 32))
        {
            return false;
        }

        var bytes = new byte[local[0].Length / 2];
        for (var word = 0; word < bytes.Length / 4; word++)
        {
            if (!uint.TryParse(local[0].AsSpan(word * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            BitConverter.GetBytes(value).CopyTo(bytes, word * 4);
        }

        // A dual-mode socket bound to 127.0.0.1 shows as ::ffff:127.0.0.1; it answers on the IPv4 address.
        var address = new IPAddress(bytes);
        listener = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address, port, fields[9]);
        return true;
    }

    private Dictionary<string, int> FindSocketOwners(HashSet<string> inodes)
    {
        var owners = new Dictionary<string, int>(StringComparer.Ordinal);
        if (inodes.Count == 0)
        {
            return owners;
        }

        foreach (var processDirectory in _fileSystem.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(processDirectory), out var processId))
            {
                continue;
            }

            foreach (var descriptor in _fileSystem.EnumerateFileSystemEntries(Path.Combine(processDirectory, "fd")))
            {
                var target = _fileSystem.TryReadLinkTarget(descriptor);
                if (target.StartsWith("socket:[", StringComparison.Ordinal) && target.EndsWith(']'))
                {
                    var inode = target["socket:[".Length..^1];
                    if (inodes.Contains(inode))
                    {
                        owners.TryAdd(inode, processId);
                    }
                }
            }

            if (owners.Count == inodes.Count)
            {
                break;
            }
        }

        return owners;
    }
}
