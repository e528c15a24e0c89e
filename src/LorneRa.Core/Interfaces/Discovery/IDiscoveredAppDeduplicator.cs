using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IDiscoveredAppDeduplicator
{
    /// <summary>
    /// Keeps one app per origin (share URL).
    /// </summary>
    IReadOnlyList<LocalApp> Deduplicate(IReadOnlyList<(LocalApp App, HttpProbeResult Probe)> results);
}
