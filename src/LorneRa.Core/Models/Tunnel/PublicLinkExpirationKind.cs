/*
 * How a public link expires: never, after a duration, or at the end of today.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum PublicLinkExpirationKind
{
    None,
    Duration,
    EndOfToday
}
