/*
 * Session length rules for password access: minute bounds, a default, the allowed durations and
 * two checks on a chosen TimeSpan.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelPasswordSessionPolicy
{
    int MinimumSessionMinutes { get; }
    int MaximumSessionMinutes { get; }
    int DefaultSessionMinutes { get; }
    TimeSpan DefaultDuration { get; }
    IReadOnlyList<TimeSpan> AllowedDurations { get; }

    bool IsValidSessionDuration(TimeSpan value);
    void ValidateSessionDuration(TimeSpan value);
}
