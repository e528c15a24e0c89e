/*
 * Logger that does nothing, shared through Instance; IsEnabled reports false and every log method
 * discards its arguments.
 */
using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Proxy;

public sealed class NullProxyLogger : IProxyLogger
{
    public static NullProxyLogger Instance { get; } = new();

    public bool IsEnabled => false;

    public void LogRequest(string method, string path)
    {
    }

    public void LogTarget(Uri targetUri)
    {
    }

    public void LogError(string message, Exception? exception = null)
    {
    }
}
