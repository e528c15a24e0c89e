namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Delay is the time from StartedAtUtc to ExpiresAtUtc.
/// </summary>
public sealed record PublicLinkExpirationSchedule(
    PublicLinkExpirationPolicy Policy,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    public TimeSpan Delay => ExpiresAtUtc - StartedAtUtc;
}
