using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Lists a stored app only while its stored probe is a shareable HTTP answer that reaches the app
/// bar; an app stored without a probe is hidden.
/// </summary>
public sealed class DiscoveredAppVisibilityPolicy : IDiscoveredAppVisibilityPolicy
{
    private readonly IDiscoveryBudgetPolicy _budgetPolicy;

    public DiscoveredAppVisibilityPolicy(IDiscoveryBudgetPolicy budgetPolicy)
    {
        _budgetPolicy = budgetPolicy;
    }

    public bool IsVisible(DiscoveredAppVisibilityContext context) =>
        context.Probe.IsHttp
        && context.Probe.IsShareable
        && context.Probe.Confidence.Value >= _budgetPolicy.MinimumAppConfidenceScore;
}
