/*
 * Declares one asynchronous check of secure credential storage that yields a diagnostic result.
 */
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ISecureCredentialStorageDiagnosticsService
{
    Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default);
}
