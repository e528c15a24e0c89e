using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Shows a scored probe when it is not blocked and reaches the bar for its owner: the app bar (50)
/// for a known developer runtime, the higher bar (80) for any owner that cannot be identified as
/// one.
/// </summary>
public sealed class AppFilter : IAppFilter
{
    private readonly IDiscoveryNoisePolicy _noisePolicy;
    private readonly IDiscoveryBudgetPolicy _budgetPolicy;

    public AppFilter(IDiscoveryNoisePolicy noisePolicy, IDiscoveryBudgetPolicy budgetPolicy)
    {
        _noisePolicy = noisePolicy;
        _budgetPolicy = budgetPolicy;
    }

    public bool ShouldInclude(HttpProbeResult probe, ProcessMetadata? process, PortSafetyAssessment safety)
    {
        if (safety.Level == PortSafetyLevel.Blocked || !probe.IsHttp || !probe.IsShareable)
        {
            return false;
        }

        var minimumScore = _noisePolicy.Classify(process) == DiscoveryProcessClassification.KnownDeveloperProcess
            ? _budgetPolicy.MinimumAppConfidenceScore
            : _budgetPolicy.MinimumUnknownProcessConfidenceScore;
        return probe.Confidence.Value >= minimumScore;
    }
}
