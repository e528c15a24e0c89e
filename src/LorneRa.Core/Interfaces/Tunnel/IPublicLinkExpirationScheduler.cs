using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkExpirationScheduler
{
    /// <summary>
    /// expireAsync runs once the policy's time is reached and gets a token that is cancelled if the
    /// lease is disposed first. Returns null for a policy that never expires.
    /// </summary>
    IPublicLinkExpirationLease? Schedule(
        PublicLinkExpirationPolicy policy,
        Func<CancellationToken, Task> expireAsync);
}
