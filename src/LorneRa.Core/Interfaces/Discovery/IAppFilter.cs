using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IAppFilter
{
    /// <summary>
    /// True when a scored probe is shown as an app.
    /// </summary>
    bool ShouldInclude(HttpProbeResult probe, ProcessMetadata? process, PortSafetyAssessment safety);
}
