using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IAppConfidenceScorer
{
    /// <summary>
    /// Gives a value from 0 to 100, with the names of the rules behind it.
    /// </summary>
    AppConfidenceScore Score(HttpProbeResult probe);
}
