using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ICloudflaredReleaseClient
{
    /// <summary>
    /// Returns the latest release's asset with the pinned target's asset name, or null when it
    /// cannot be found or carries no SHA-256 digest.
    /// </summary>
    Task<CloudflaredBinaryTarget?> TryGetLatestTargetAsync(CloudflaredBinaryTarget pinnedTarget);
}
