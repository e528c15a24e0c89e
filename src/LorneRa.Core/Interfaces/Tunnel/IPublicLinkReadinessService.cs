/*
 * Checks whether a public link is reachable and returns a verification result; the call can be
 * cancelled.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkReadinessService
{
    Task<PublicLinkVerificationResult> VerifyAsync(
        PublicLinkReadinessRequest request,
        CancellationToken cancellationToken = default);
}
