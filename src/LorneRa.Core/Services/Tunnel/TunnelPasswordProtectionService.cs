using System.Security.Cryptography;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Keeps a link password as a salted PBKDF2-SHA256 hash and checks passwords in constant time.
/// </summary>
public sealed class TunnelPasswordProtectionService : ITunnelPasswordProtectionService
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    /// <summary>
    /// The count is stored with each protection in HashIterations. Changing it affects only new
    /// protections, because Verify uses the stored count.
    /// </summary>
    private const int Iterations = 100_000;

    private readonly ITunnelPasswordAttemptPolicy _attemptPolicy;
    private readonly ITunnelPasswordSessionPolicy _sessionPolicy;

    public TunnelPasswordProtectionService(
        ITunnelPasswordAttemptPolicy attemptPolicy,
        ITunnelPasswordSessionPolicy sessionPolicy)
    {
        _attemptPolicy = attemptPolicy;
        _sessionPolicy = sessionPolicy;
    }

    public TunnelPasswordProtection Create(string password) =>
        Create(password, _attemptPolicy.DefaultMaxFailedAttempts, _sessionPolicy.DefaultDuration);

    public TunnelPasswordProtection Create(string password, int maxFailedAttempts) =>
        Create(password, maxFailedAttempts, _sessionPolicy.DefaultDuration);

    public TunnelPasswordProtection Create(string password, int maxFailedAttempts, TimeSpan accessSessionDuration)
    {
        // Only null and empty are rejected here. Length and content rules belong to the password
        // policy, which this method does not call.
        ArgumentException.ThrowIfNullOrEmpty(password);
        _attemptPolicy.ValidateMaxFailedAttempts(maxFailedAttempts);
        _sessionPolicy.ValidateSessionDuration(accessSessionDuration);

        // A fresh random salt on every call, so the same password hashed twice gives different
        // hashes.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new TunnelPasswordProtection
        {
            IsEnabled = true,
            MaxFailedAttempts = maxFailedAttempts,
            AccessSessionDuration = accessSessionDuration,
            PasswordSalt = Convert.ToBase64String(salt),
            PasswordHash = Convert.ToBase64String(Hash(password, salt, Iterations, HashSize)),
            HashIterations = Iterations
        };
    }

    /// <summary>
    /// Disabled or incomplete protection accepts no password.
    /// </summary>
    public bool Verify(string password, TunnelPasswordProtection protection)
    {
        ArgumentNullException.ThrowIfNull(protection);
        // Every malformed field ends in a plain false rather than an exception, so bad stored data
        // reads as a wrong password.
        if (!protection.IsEnabled
            || string.IsNullOrEmpty(password)
            || protection.HashIterations <= 0
            || !TryFromBase64(protection.PasswordSalt, out var salt)
            || !TryFromBase64(protection.PasswordHash, out var expected)
            || expected.Length == 0)
        {
            return false;
        }

        // The derived length follows the stored hash, so a hash of any length is compared against
        // output of the same length.
        var actual = Hash(password, salt, protection.HashIterations, expected.Length);
        // The comparison takes the same time no matter where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Hash(string password, byte[] salt, int iterations, int length) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length);

    /// <summary>
    /// Malformed Base64 yields false and an empty array instead of a FormatException.
    /// </summary>
    private static bool TryFromBase64(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }
}
