/*
 * Shows public link info from a request, and Hide identifies what to hide by its public URL.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IPublicLinkInfoService
{
    void Show(PublicLinkInfoRequest request);
    void Hide(string publicUrl);
}
