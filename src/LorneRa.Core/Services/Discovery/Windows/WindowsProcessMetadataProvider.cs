using System.Runtime.Versioning;
using LorneRa.Core.Interfaces.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// Builds process metadata from the process snapshot and the service detector. Session 0 is where
/// services run, so only processes in a user session are interactive.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessMetadataProvider : IProcessMetadataProvider
{
    private readonly IServiceProcessDetector _serviceProcessDetector;
    private readonly IWindowsProcessInspector _processInspector;
    private readonly ILogger<WindowsProcessMetadataProvider> _logger;

    public WindowsProcessMetadataProvider(
        IServiceProcessDetector serviceProcessDetector,
        ILogger<WindowsProcessMetadataProvider> logger)
        : this(serviceProcessDetector, new WindowsProcessInspector(), logger)
    {
    }

    internal WindowsProcessMetadataProvider(
        IServiceProcessDetector serviceProcessDetector,
        IWindowsProcessInspector processInspector,
        ILogger<WindowsProcessMetadataProvider> logger)
    {
        _serviceProcessDetector = serviceProcessDetector;
        _processInspector = processInspector;
        _logger = logger;
    }

    public ProcessMetadata? GetProcessMetadata(int processId)
    {
        var snapshot = _processInspector.GetSnapshot(processId);
        if (snapshot.ProcessName is null)
        {
            _logger.LogDebug("Windows process metadata unavailable pid={ProcessId}", processId);
            return null;
        }

        return new ProcessMetadata
        {
            ProcessId = processId,
            ProcessName = snapshot.ProcessName,
            UserName = snapshot.UserName,
            IsServiceProcess = _serviceProcessDetector.IsServiceProcess(processId),
            IsSystemAccount = snapshot.IsSystemAccount,
            IsUserInteractiveProcess = snapshot.SessionId is > 0
        };
    }
}
