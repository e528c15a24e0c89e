/*
 * Supplies the timeouts, concurrency and probe caps, and minimum confidence scores that discovery
 * reads as its limits.
 */
namespace LorneRa.Core.Interfaces.Discovery;

public interface IDiscoveryBudgetPolicy
{
    TimeSpan HttpProbeTimeout { get; }

    TimeSpan HttpsFallbackTimeout { get; }

    TimeSpan PerPortTimeout { get; }

    TimeSpan GlobalScanTimeout { get; }

    int MaxConcurrentProbes { get; }

    int MaxApiCandidateProbes { get; }

    int MinimumAppConfidenceScore { get; }

    int MinimumUnknownProcessConfidenceScore { get; }
}
