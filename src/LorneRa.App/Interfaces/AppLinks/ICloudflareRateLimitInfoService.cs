/*
 * Shows information for a given tunnel rate limit status.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Interfaces.AppLinks;

public interface ICloudflareRateLimitInfoService
{
    void Show(TunnelRateLimitStatus status);
}
