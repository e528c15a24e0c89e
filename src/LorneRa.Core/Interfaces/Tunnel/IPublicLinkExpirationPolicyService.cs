using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkExpirationPolicyService
{
    /// <summary>
    /// Returns null for a policy that never expires.
    /// </summary>
    PublicLinkExpirationSchedule? CreateSchedule(
        PublicLinkExpirationPolicy policy);
}
