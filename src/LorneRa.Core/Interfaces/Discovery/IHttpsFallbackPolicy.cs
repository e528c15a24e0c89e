using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IHttpsFallbackPolicy
{
    /// <summary>
    /// True when a plain-HTTP attempt looks like it reached a TLS port.
    /// </summary>
    bool ShouldTryHttps(HttpProbeResult httpProbe);
}
