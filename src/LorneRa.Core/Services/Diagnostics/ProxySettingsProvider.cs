using LorneRa.Core.Interfaces.Diagnostics;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Reads the system proxy through HttpClient.DefaultProxy: the HTTP(S)_PROXY, ALL_PROXY and
/// NO_PROXY variables everywhere, and the system settings on Windows and macOS.
/// </summary>
public sealed class ProxySettingsProvider : IProxySettingsProvider
{
    public Uri? GetProxy(Uri target)
    {
        var proxy = HttpClient.DefaultProxy;
        if (proxy.IsBypassed(target))
        {
            return null;
        }

        var proxyUri = proxy.GetProxy(target);
        return proxyUri is null || proxyUri == target ? null : proxyUri;
    }
}
