using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ICloudflaredTargetResolver
{
    /// <summary>
    /// Returns the manifest target for this OS and process architecture; throws when there is none.
    /// </summary>
    CloudflaredBinaryTarget ResolveCurrentTarget();
}
