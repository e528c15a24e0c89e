/*
 * How a cloudflared download is packaged: a plain executable or a tar.gz archive.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum CloudflaredBinaryPackageKind
{
    Executable,
    TarGzip
}
