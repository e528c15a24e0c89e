/*
 * Reports whether a password passed validation, with an error text on failure; the private
 * constructor means instances come only from Success or Failure.
 */
namespace LorneRa.Core.Models.Tunnel;

public sealed class PasswordValidationResult
{
    public static PasswordValidationResult Success { get; } = new(true, null);

    private PasswordValidationResult(bool isValid, string? errorMessage)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }

    public bool IsValid { get; }

    /// <summary>
    /// Null when the password is valid.
    /// </summary>
    public string? ErrorMessage { get; }

    public static PasswordValidationResult Failure(string errorMessage) => new(false, errorMessage);
}
