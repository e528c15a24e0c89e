using System.Runtime.InteropServices;

namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// One downloadable cloudflared asset. Sha256 is the lowercase hex hash of the asset as downloaded;
/// for a package, PackageEntryName is the binary inside it.
/// </summary>
public sealed record CloudflaredBinaryTarget(
    string Version,
    CloudflaredOperatingSystem OperatingSystem,
    Architecture Architecture,
    string BinaryName,
    string AssetName,
    string DownloadUrl,
    string Sha256,
    CloudflaredBinaryPackageKind PackageKind,
    string? PackageEntryName);
