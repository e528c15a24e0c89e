using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Merges apps reached through the same origin (share URL): the kept one is the app whose share URL
/// names its own port, then the higher confidence, then the lower port. Apps on distinct origins
/// all stay, even when they share a stable key: the app list groups those rows itself, and tunnel
/// reconciling needs every port that is still served.
/// </summary>
public sealed class AppMergeService : IDiscoveredAppDeduplicator
{
    public IReadOnlyList<LocalApp> Deduplicate(IReadOnlyList<(LocalApp App, HttpProbeResult Probe)> results) =>
        results
            .GroupBy(result => result.App.ShareUrl, StringComparer.OrdinalIgnoreCase)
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
