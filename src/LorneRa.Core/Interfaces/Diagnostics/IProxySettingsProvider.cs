namespace LorneRa.Core.Interfaces.Diagnostics;

/// <summary>
/// The system HTTP proxy, not the app's own reverse proxy.
/// </summary>
public interface IProxySettingsProvider
{
    /// <summary>
    /// The proxy that requests to the target go through, or null when they go direct.
    /// </summary>
    Uri? GetProxy(Uri target);
}
