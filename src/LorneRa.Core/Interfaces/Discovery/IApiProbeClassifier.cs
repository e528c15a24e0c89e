using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IApiProbeClassifier
{
    /// <summary>
    /// Decides for one probe; discovery returns the first probe for which this is true.
    /// </summary>
    bool IsApi(HttpProbeResult probe);
}
