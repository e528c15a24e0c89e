/*
 * Operating systems known to the cloudflared binary setup.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum CloudflaredOperatingSystem
{
    Windows,
    MacOS,
    Linux
}
