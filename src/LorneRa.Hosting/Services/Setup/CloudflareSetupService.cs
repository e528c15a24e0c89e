using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.Setup;

namespace LorneRa.Hosting.Services.Setup;

/// <summary>
/// First-run setup of cloudflared through the tunnel binary manager.
/// </summary>
public sealed class CloudflareSetupService : ICloudflareSetupService
{
    private readonly ITunnelBinaryManager _binaryManager;

    public CloudflareSetupService(ITunnelBinaryManager binaryManager)
    {
        _binaryManager = binaryManager;
    }

    /// <summary>
    /// True while no cloudflared binary is installed. The binary's hash is checked by SetupAsync
    /// and again before each tunnel start, not here.
    /// </summary>
    public bool IsSetupRequired => !File.Exists(_binaryManager.BinaryPath);

    public Task SetupAsync(IProgress<TunnelBinarySetupProgress>? progress = null)
    {
        return _binaryManager.EnsureBinaryAsync(progress);
    }
}
