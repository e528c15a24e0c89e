using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Merges apps that share a stable key (the same app seen on two ports, e.g. an HTTP port that
/// redirects to its HTTPS port, or a restart on the next free port). The kept one is the app whose
/// share URL names its own port, then the higher confidence, then the lower port.
/// </summary>
public sealed class AppMergeService : IDiscoveredAppDeduplicator
{
    public IReadOnlyList<LocalApp> Deduplicate(IReadOnlyList<(LocalApp App, HttpProbeResult Probe)> results) =>
        results
            .GroupBy(result => LocalAppIdentity.GetStableKey(result.App))
            .Select(group => group
                .OrderByDescending(result => ShareUrlNamesOwnPort(result.App))
                .ThenByDescending(result => result.Probe.Confidence.Value)
                .ThenBy(result => result.App.Port)
                .First()
                .App)
            .ToList();

    private static bool ShareUrlNamesOwnPort(LocalApp app) =>
        LocalAppIdentity.TryGetLocalHttpOriginPort(app.ShareUrl, out var port) && port == app.Port;
}
