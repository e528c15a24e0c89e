using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Used on systems other than Windows, Linux and macOS, where no secure storage backend exists.
/// </summary>
public sealed class UnsupportedSecureCredentialStorageDiagnosticsService : ISecureCredentialStorageDiagnosticsService
{
    public Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(SecureCredentialStorageRoundTripProbe.Unhealthy(
            "Secure credential storage is not available on this operating system."));
    }
}
