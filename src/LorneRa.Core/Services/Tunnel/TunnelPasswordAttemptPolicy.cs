/*
 * Exposes the shared TunnelPasswordAttemptLimits values and checks through the
 * ITunnelPasswordAttemptPolicy interface by delegating each member to that static type.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

public sealed class TunnelPasswordAttemptPolicy : ITunnelPasswordAttemptPolicy
{
	public int MinimumFailedAttempts => TunnelPasswordAttemptLimits.MinimumMaxFailedAttempts;

	public int MaximumFailedAttempts => TunnelPasswordAttemptLimits.MaximumMaxFailedAttempts;

	public int DefaultMaxFailedAttempts => TunnelPasswordAttemptLimits.DefaultMaxFailedAttempts;

	public TimeSpan LockoutDuration => TunnelPasswordAttemptLimits.LockoutDuration;

	public bool IsValidMaxFailedAttempts(int value)
	{
		return TunnelPasswordAttemptLimits.IsValidMaxFailedAttempts(value);
	}

	/// <summary>
	/// Unlike IsValidMaxFailedAttempts, an out-of-range value is reported by a throw from the
	/// limits type rather than a false result.
	/// </summary>
	public void ValidateMaxFailedAttempts(int value)
	{
		TunnelPasswordAttemptLimits.ThrowIfInvalidMaxFailedAttempts(value);
	}
}
