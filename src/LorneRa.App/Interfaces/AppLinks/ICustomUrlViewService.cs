/*
 * Custom URL dialog: ShowAsync returns a result, and the later password and stop calls identify
 * the link by its local port.
 */
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Interfaces.AppLinks;

public interface ICustomUrlViewService
{
    Task<CustomUrlResult> ShowAsync(CustomUrlRequest request);
    Task UpdatePasswordProtectionAsync(
        int port,
        TunnelPasswordProtection passwordProtection);
    Task StopAsync(int port);
}
