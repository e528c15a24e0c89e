/*
 * Starts and stops verification of a public link, and is disposable, so its owner must dispose it.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IPublicLinkVerificationController : IDisposable
{
    void Start(PublicLinkVerificationRequest request);
    void Stop();
}
