/*
 * Lists the cloudflared release assets pinned to a single version, one per supported OS and CPU
 * architecture, each with the expected SHA-256 of the downloaded asset. Create builds every
 * download URL by appending the asset name to the release base for that version, so all targets
 * share one version string. Windows and Linux targets are plain executables. The macOS targets are
 * tar.gz packages whose entry named cloudflared is the binary, so their hash covers the archive
 * rather than the installed file.
 */
using System.Runtime.InteropServices;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Host.Tunnel;

public sealed class PinnedCloudflaredBinaryManifest : ICloudflaredBinaryManifest
{
    public const string PinnedVersion = "2026.3.0";
    private const string ReleaseBaseUrl = "https://github.com/cloudflare/cloudflared/releases/download/" + PinnedVersion;
    /// <summary>
    /// There are eight entries: Windows x64 and x86, macOS x64 and Arm64, and Linux x64, x86, Arm
    /// and Arm64. Any other OS and architecture pair has no entry here.
    /// </summary>
    private static readonly IReadOnlyList<CloudflaredBinaryTarget> TargetList =
    [
        Create(CloudflaredOperatingSystem.Windows, Architecture.X64, "cloudflared.exe", "cloudflared-windows-amd64.exe", "59b12880b24af581cf5b1013db601c7d843b9b097e9c78aa5957c7f39f741885"),
        Create(CloudflaredOperatingSystem.Windows, Architecture.X86, "cloudflared.exe", "cloudflared-windows-386.exe", "e00a9e9fed12f8a8f5703539c4662750dd5472d35c16dcbbdc5869f3fe5e238b"),
        Create(CloudflaredOperatingSystem.MacOS, Architecture.X64, "cloudflared", "cloudflared-darwin-amd64.tgz", "0f30140c4a5e213d22f951ef4c964cac5fb6a5f061ba6eba5ea932999f7c0394", CloudflaredBinaryPackageKind.TarGzip, "cloudflared"),
        Create(CloudflaredOperatingSystem.MacOS, Architecture.Arm64, "cloudflared", "cloudflared-darwin-arm64.tgz", "2aae4f69b0fc1c671b8353b4f594cbd902cd1e360c8eed2b8cad4602cb1546fb", CloudflaredBinaryPackageKind.TarGzip, "cloudflared"),
        Create(CloudflaredOperatingSystem.Linux, Architecture.X64, "cloudflared", "cloudflared-linux-amd64", "4a9e50e6d6d798e90fcd01933151a90bf7edd99a0a55c28ad18f2e16263a5c30"),
        Create(CloudflaredOperatingSystem.Linux, Architecture.X86, "cloudflared", "cloudflared-linux-386", "7d59f6ef7b4c255edd88187c74d2b4ecd895b6f5c4aca2cae0c4411eacebcbbd"),
        Create(CloudflaredOperatingSystem.Linux, Architecture.Arm, "cloudflared", "cloudflared-linux-arm", "ca16ed5253373846f7d366d591669d0e868e0724e35599abad2c8b2bc2340cfa"),
        Create(CloudflaredOperatingSystem.Linux, Architecture.Arm64, "cloudflared", "cloudflared-linux-arm64", "0755ba4cbab59980e6148367fcf53a8f3ec85a97deefd63c2420cf7850769bee")
    ];

    public string Version => PinnedVersion;

    /// <summary>
    /// Every manifest instance hands out this same static list.
    /// </summary>
    public IReadOnlyList<CloudflaredBinaryTarget> Targets => TargetList;

    /// <summary>
    /// The defaults describe a plain executable with no package entry name. For example, asset
    /// cloudflared-linux-arm64 gets the release base URL followed by /cloudflared-linux-arm64.
    /// </summary>
    private static CloudflaredBinaryTarget Create(
        CloudflaredOperatingSystem operatingSystem,
        Architecture architecture,
        string binaryName,
        string assetName,
        string sha256,
        CloudflaredBinaryPackageKind packageKind = CloudflaredBinaryPackageKind.Executable,
        string? packageEntryName = null) =>
        new(
            PinnedVersion,
            operatingSystem,
            architecture,
            binaryName,
            assetName,
            $"{ReleaseBaseUrl}/{assetName}",
            sha256,
            packageKind,
            packageEntryName);
}
