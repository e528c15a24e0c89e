using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ICloudflaredBinaryDownloader
{
    /// <summary>
    /// Downloads the target, checks its SHA-256 and puts the binary at destinationPath. A wrong hash
    /// throws CloudflaredBinaryHashMismatchException and leaves destinationPath untouched.
    /// </summary>
    Task DownloadAsync(
        CloudflaredBinaryTarget target,
        string destinationPath,
        IProgress<TunnelBinarySetupProgress>? progress);
}
