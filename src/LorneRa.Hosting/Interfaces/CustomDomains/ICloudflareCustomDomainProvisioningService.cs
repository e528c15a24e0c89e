/*
 * Declares how a Cloudflare custom-domain publish is carried out. It can provision from a new
 * selection or restart from a stored request and assignment, with progress reported as plain
 * strings. Later calls stop a publish or change its password protection by local port.
 */
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICloudflareCustomDomainProvisioningService
{
    Task<CustomDomainPublishResult> ProvisionAsync(
        CustomDomainPublishSelection selection,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<CustomDomainPublishResult> StartExistingAsync(
        CustomDomainPublishRequest request,
        CustomDomainAssignment assignment,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task StopAsync(int port);
    Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection);
}
