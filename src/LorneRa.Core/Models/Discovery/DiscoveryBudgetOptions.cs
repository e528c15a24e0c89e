/*
 * Holds the timeouts, concurrency limits and score thresholds for discovery as init-only values
 * with defaults, so a caller sets only the ones it changes in an object initializer.
 */
namespace LorneRa.Core.Models.Discovery;

public sealed class DiscoveryBudgetOptions
{
    public TimeSpan HttpProbeTimeout { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan HttpsFallbackTimeout { get; init; } = TimeSpan.FromMilliseconds(800);

    public TimeSpan PerPortTimeout { get; init; } = TimeSpan.FromMilliseconds(1800);

    public TimeSpan GlobalScanTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public int MaxConcurrentProbes { get; init; } = 8;

    public int MaxApiCandidateProbes { get; init; } = 6;

    public int MinimumAppConfidenceScore { get; init; } = 50;

    /// <summary>
    /// Defaults higher than the general minimum app score: 80 versus 50.
    /// </summary>
    public int MinimumUnknownProcessConfidenceScore { get; init; } = 80;
}
