/*
 * Declares an asynchronous check of a public URL, returning a structured verification result.
 */
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IPublicLinkReadinessService
{
    Task<PublicLinkVerificationResult> VerifyAsync(
        string publicUrl,
        CancellationToken cancellationToken = default);
}
