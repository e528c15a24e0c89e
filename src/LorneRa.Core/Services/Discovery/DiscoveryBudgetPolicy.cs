using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Serves the time, concurrency and score limits of one discovery pass from DiscoveryBudgetOptions.
/// </summary>
public sealed class DiscoveryBudgetPolicy : IDiscoveryBudgetPolicy
{
    private readonly DiscoveryBudgetOptions _options = new();

    public TimeSpan HttpProbeTimeout => _options.HttpProbeTimeout;

    public TimeSpan HttpsFallbackTimeout => _options.HttpsFallbackTimeout;

    public TimeSpan PerPortTimeout => _options.PerPortTimeout;

    public TimeSpan GlobalScanTimeout => _options.GlobalScanTimeout;

    public int MaxConcurrentProbes => _options.MaxConcurrentProbes;

    public int MaxApiCandidateProbes => _options.MaxApiCandidateProbes;

    public int MinimumAppConfidenceScore => _options.MinimumAppConfidenceScore;

    public int MinimumUnknownProcessConfidenceScore => _options.MinimumUnknownProcessConfidenceScore;
}
