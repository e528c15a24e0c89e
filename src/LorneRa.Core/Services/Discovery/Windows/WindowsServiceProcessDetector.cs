using System.ComponentModel;
using System.Runtime.Versioning;
using LorneRa.Core.Interfaces.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// A process is a service process when it hosts a running Win32 service. The service list is read
/// at most every five seconds, since a scan asks about every listening process; if it cannot be
/// read, no process counts as a service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceProcessDetector : IServiceProcessDetector
{
    private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromSeconds(5);

    private readonly IWindowsServiceSnapshotProvider _snapshotProvider;
    private readonly ILogger<WindowsServiceProcessDetector> _logger;
    private readonly object _gate = new();
    private HashSet<int> _serviceProcessIds = [];
    private long _snapshotTakenAt = long.MinValue;

    public WindowsServiceProcessDetector(ILogger<WindowsServiceProcessDetector> logger)
        : this(new WindowsServiceSnapshotProvider(), logger)
    {
    }

    internal WindowsServiceProcessDetector(
        IWindowsServiceSnapshotProvider snapshotProvider,
        ILogger<WindowsServiceProcessDetector> logger)
    {
        _snapshotProvider = snapshotProvider;
        _logger = logger;
    }

    public bool IsServiceProcess(int processId)
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            if (_snapshotTakenAt == long.MinValue || now - _snapshotTakenAt >= SnapshotLifetime.TotalMilliseconds)
            {
                _snapshotTakenAt = now;
                try
                {
                    _serviceProcessIds = _snapshotProvider.GetServices()
                        .Where(service => service.ProcessId > 0)
                        .Select(service => service.ProcessId)
                        .ToHashSet();
                }
                catch (Win32Exception ex)
                {
                    _logger.LogWarning(ex, "Windows service list unavailable");
                    _serviceProcessIds = [];
                }
            }

            return _serviceProcessIds.Contains(processId);
        }
    }
}
