using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IHttpProbeFingerprintService
{
    /// <summary>
    /// Fills Title, HasHtml, Signals and Fingerprint from the raw answer.
    /// </summary>
    void Apply(HttpProbeResult probe);
}
