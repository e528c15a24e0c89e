using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

/// <summary>
/// The cloudflared release to install, with one target per OS and architecture.
/// </summary>
public interface ICloudflaredBinaryManifest
{
    string Version { get; }
    IReadOnlyList<CloudflaredBinaryTarget> Targets { get; }
}
