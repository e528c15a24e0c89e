using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkExpirationPolicyService
{
    PublicLinkExpirationSchedule CreateSchedule(
        PublicLinkExpirationPolicy policy);
}
