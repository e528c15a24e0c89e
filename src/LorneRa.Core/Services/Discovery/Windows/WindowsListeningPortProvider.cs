using System.Runtime.Versioning;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// TCP listeners from the Windows TCP tables, each with its owning process id (pid 0 means none).
/// </summary>
public sealed class WindowsListeningPortProvider : IListeningPortProvider
{
    private readonly IWindowsTcpTableReader _tcpTableReader;
    private readonly ILogger<WindowsListeningPortProvider> _logger;

    [SupportedOSPlatform("windows")]
    public WindowsListeningPortProvider(ILogger<WindowsListeningPortProvider> logger)
        : this(new WindowsTcpTableReader(), logger)
    {
    }

    internal WindowsListeningPortProvider(IWindowsTcpTableReader tcpTableReader, ILogger<WindowsListeningPortProvider> logger)
    {
        _tcpTableReader = tcpTableReader;
        _logger = logger;
    }

    public IReadOnlyList<PortInfo> GetListeningPorts()
    {
        var listeners = _tcpTableReader.GetListeners();
        _logger.LogDebug("Windows TCP listeners read count={Count}", listeners.Count);
        return listeners
            .Select(listener => (PortInfo)new ListeningPortInfo
            {
                Port = listener.Port,
                Address = listener.LocalAddress,
                Process = listener.OwningProcessId > 0
                    ? new ProcessMetadata { ProcessId = listener.OwningProcessId }
                    : null
            })
            .ToList();
    }
}
