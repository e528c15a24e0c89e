/*
 * Round-trips a random value through DPAPI under the current user's scope and reports healthy only
 * when the unprotected bytes equal the original; a non-Windows host and a CryptographicException
 * each give an unhealthy result with their own message.
 */
using System.Security.Cryptography;
using System.Text;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Checks that Windows data protection (DPAPI, current user) can protect and unprotect a value,
/// which is how the credential store keeps tokens on Windows.
/// </summary>
public sealed class WindowsSecureCredentialStorageDiagnosticsService : ISecureCredentialStorageDiagnosticsService
{
    public Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(SecureCredentialStorageRoundTripProbe.Unhealthy(
                "Windows data protection is only available on Windows."));
        }

        var probe = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N"));
        // Protect and Unprotect must be given the same entropy, built here from the probe's
        // service name and account joined by a colon.
        var entropy = Encoding.UTF8.GetBytes(
            $"{SecureCredentialStorageRoundTripProbe.ServiceName}:{SecureCredentialStorageRoundTripProbe.ProbeAccount}");
        try
        {
            // The same entropy and scope are passed to both calls, because a mismatch in either
            // makes Unprotect throw the CryptographicException caught below.
            var protectedBytes = ProtectedData.Protect(probe, entropy, DataProtectionScope.CurrentUser);
            var roundTrip = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            return Task.FromResult(roundTrip.AsSpan().SequenceEqual(probe)
                ? new SecureCredentialStorageDiagnosticResult(true, "Secure credential storage is available.")
                : SecureCredentialStorageRoundTripProbe.Unhealthy("Windows data protection returned a different value."));
        }
        catch (CryptographicException)
        {
            return Task.FromResult(SecureCredentialStorageRoundTripProbe.Unhealthy(
                "Windows data protection is not available for this user."));
        }
    }
}
