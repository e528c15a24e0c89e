using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ICloudflaredPackageExtractor
{
    /// <summary>
    /// Writes the target's PackageEntryName from the package at packagePath to destinationPath.
    /// </summary>
    Task ExtractAsync(string packagePath, CloudflaredBinaryTarget target, string destinationPath);
}
