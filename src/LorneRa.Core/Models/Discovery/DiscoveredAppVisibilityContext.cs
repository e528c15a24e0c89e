namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// What the visibility policy sees of one stored app: the app, its last probe and its owner.
/// </summary>
public sealed record DiscoveredAppVisibilityContext(LocalApp App, HttpProbeResult Probe, ProcessMetadata? Process);
