/*
 * Reports whether Cloudflare setup is required, and runs setup with optional binary progress
 * reporting.
 */
namespace LorneRa.Hosting.Interfaces.Setup;

public interface ICloudflareSetupService
{
    bool IsSetupRequired { get; }
    Task SetupAsync(IProgress<LorneRa.Core.Models.Tunnel.TunnelBinarySetupProgress>? progress = null);
}
