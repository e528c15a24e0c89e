/*
 * Maps the running OS to a manifest operating system, then returns the first manifest target that
 * matches that OS and the OS architecture, or failing that the process architecture. Windows,
 * macOS and Linux are the only systems mapped; any other system, or no matching target, ends in
 * PlatformNotSupportedException.
 */
using System.Runtime.InteropServices;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Picks the manifest target for this OS. The OS architecture is tried first, then the process
/// architecture, so an x64 app under emulation still finds a target it can run.
/// </summary>
public sealed class CloudflaredTargetResolver : ICloudflaredTargetResolver
{
    private readonly ICloudflaredBinaryManifest _manifest;

    public CloudflaredTargetResolver(ICloudflaredBinaryManifest manifest)
    {
        _manifest = manifest;
    }

    public CloudflaredBinaryTarget ResolveCurrentTarget()
    {
        var operatingSystem = GetCurrentOperatingSystem();
        // For an x64 process on an Arm64 machine, the Arm64 target is looked for first and the x64
        // one second; when both architectures are equal, the same lookup simply runs twice with
        // the same result.
        foreach (var architecture in new[] { RuntimeInformation.OSArchitecture, RuntimeInformation.ProcessArchitecture })
        {
            var target = _manifest.Targets.FirstOrDefault(candidate =>
                candidate.OperatingSystem == operatingSystem && candidate.Architecture == architecture);
            if (target is not null)
            {
                return target;
            }
        }

        throw new PlatformNotSupportedException(
            $"No cloudflared {_manifest.Version} build for {operatingSystem} {RuntimeInformation.OSArchitecture}.");
    }

    private static CloudflaredOperatingSystem GetCurrentOperatingSystem()
    {
        if (OperatingSystem.IsWindows())
        {
            return CloudflaredOperatingSystem.Windows;
        }

        if (OperatingSystem.IsMacOS())
        {
            return CloudflaredOperatingSystem.MacOS;
        }

        if (OperatingSystem.IsLinux())
        {
            return CloudflaredOperatingSystem.Linux;
        }

        throw new PlatformNotSupportedException("cloudflared is available only for Windows, macOS and Linux.");
    }
}
