/*
 * What a proxy client identity rests on: IP address, user agent, or nothing.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum ProxyClientIdentityKind
{
    IpAddress,
    UserAgent,
    Anonymous
}
