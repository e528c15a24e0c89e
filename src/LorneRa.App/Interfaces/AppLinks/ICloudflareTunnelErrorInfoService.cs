/*
 * Shows tunnel error information described by a request model.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface ICloudflareTunnelErrorInfoService
{
    void Show(CloudflareTunnelErrorInfoRequest request);
}
