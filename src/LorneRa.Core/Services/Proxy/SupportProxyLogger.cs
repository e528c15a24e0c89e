using LorneRa.Core.Interfaces.Tunnel;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Writes proxy events to the support log. Request paths and targets are Debug entries, so they
/// stay out of the log at the default Information level; errors are warnings.
/// </summary>
public sealed class SupportProxyLogger : IProxyLogger
{
    private readonly ILogger<SupportProxyLogger> _logger;

    public SupportProxyLogger(ILogger<SupportProxyLogger> logger)
    {
        _logger = logger;
    }

    public bool IsEnabled => _logger.IsEnabled(LogLevel.Debug);

    public void LogRequest(string method, string path)
    {
        _logger.LogDebug("Proxy request method={Method} path={Path}", method, path);
    }

    public void LogTarget(Uri targetUri)
    {
        _logger.LogDebug("Proxy target {Target}", targetUri);
    }

    public void LogError(string message, Exception? exception = null)
    {
        _logger.LogWarning(exception, "Proxy error: {Message}", message);
    }
}
