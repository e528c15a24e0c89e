/*
 * Builds the ordered list of paths that API discovery probes after the root, cut to the discovery
 * budget. A root that is not shareable HTTP, or that answered with a 5xx status, gets no
 * candidates.
 */
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

public sealed class ApiProbePathPolicy : IApiProbePathPolicy
{
    /// <summary>
    /// The order matters because the budget keeps paths from the front of this list.
    /// </summary>
    private static readonly string[] ApiCandidatePaths =
    [
        "/openapi.json",
        "/swagger",
        "/swagger/index.html",
        "/swagger/v1/swagger.json",
        "/api",
        "/health",
        "/docs",
        "/healthz"
    ];

    private readonly IDiscoveryBudgetPolicy _budgetPolicy;

    public ApiProbePathPolicy()
        : this(new DiscoveryBudgetPolicy())
    {
    }

    public ApiProbePathPolicy(IDiscoveryBudgetPolicy budgetPolicy)
    {
        _budgetPolicy = budgetPolicy;
    }

    public IReadOnlyList<string> GetCandidatePaths(HttpProbeResult rootProbe)
    {
        if (!rootProbe.IsHttp || !rootProbe.IsShareable)
        {
            return [];
        }

        if (rootProbe.StatusCode is >= 500)
        {
            return [];
        }

        // A negative budget is clamped to zero and yields no paths. A budget of 3 gives
        // /openapi.json, /swagger and /swagger/index.html, and any budget above 8 returns the
        // whole list.
        return ApiCandidatePaths
            .Take(Math.Max(0, _budgetPolicy.MaxApiCandidateProbes))
            .ToArray();
    }
}
