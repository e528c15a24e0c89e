/*
 * Logs proxied requests, their target URIs and errors; IsEnabled lets callers skip log work when
 * logging is off.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyLogger
{
    bool IsEnabled { get; }

    void LogRequest(string method, string path);
    void LogTarget(Uri targetUri);
    void LogError(string message, Exception? exception = null);
}
