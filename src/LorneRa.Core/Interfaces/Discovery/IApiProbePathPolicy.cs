using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IApiProbePathPolicy
{
    /// <summary>
    /// Paths to try after the root, in order; empty when the root is no usable HTTP answer.
    /// </summary>
    IReadOnlyList<string> GetCandidatePaths(HttpProbeResult rootProbe);
}
