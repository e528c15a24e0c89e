/*
 * Sets the bounds, the default and the lockout duration for failed password attempts;
 * IsValidMaxFailedAttempts answers with a bool, while ValidateMaxFailedAttempts returns nothing.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelPasswordAttemptPolicy
{
    int MinimumFailedAttempts { get; }
    int MaximumFailedAttempts { get; }
    int DefaultMaxFailedAttempts { get; }
    TimeSpan LockoutDuration { get; }

    bool IsValidMaxFailedAttempts(int value);
    void ValidateMaxFailedAttempts(int value);
}
