/*
 * Checks tunnel passwords only for presence and length within fixed bounds of 8 and 32 characters,
 * and RulesDescription renders the same bounds so the shown rule matches the checks.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

public sealed class TunnelPasswordPolicy : ITunnelPasswordPolicy
{
	/// <summary>
	/// The instance properties return these constants.
	/// </summary>
	public const int DefaultMinimumLength = 8;

	public const int DefaultMaximumLength = 32;

	public int MinimumLength => DefaultMinimumLength;

	public int MaximumLength => DefaultMaximumLength;

	public string RulesDescription => $"Use {MinimumLength} to {MaximumLength} characters.";

	/// <summary>
	/// Checks run in order and the first failure wins; a whitespace-only string fails as missing,
	/// while a 9-character password with spaces passes since content is not inspected. Length
	/// counts UTF-16 code units, so a character outside the Basic Multilingual Plane counts as two.
	/// </summary>
	public PasswordValidationResult Validate(string password)
	{
		if (string.IsNullOrWhiteSpace(password))
		{
			return PasswordValidationResult.Failure("Password is required.");
		}
		if (password.Length < MinimumLength)
		{
			return PasswordValidationResult.Failure($"Password must be at least {MinimumLength} characters.");
		}
		if (password.Length > MaximumLength)
		{
			return PasswordValidationResult.Failure($"Password must be {MaximumLength} characters or fewer.");
		}
		return PasswordValidationResult.Success;
	}
}
