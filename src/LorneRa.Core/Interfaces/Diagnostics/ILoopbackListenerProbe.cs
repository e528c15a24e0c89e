using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Interfaces.Diagnostics;

public interface ILoopbackListenerProbe
{
    Task<LoopbackProbeResult> ProbeAsync(CancellationToken cancellationToken = default);
}
