/*
 * Parses text into an expiration policy using the try pattern; false means the text did not parse.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkExpirationPolicyParser
{
    bool TryParse(string value, out PublicLinkExpirationPolicy policy);
}
