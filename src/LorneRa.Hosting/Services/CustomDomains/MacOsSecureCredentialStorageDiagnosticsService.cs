using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Checks that the security tool can add, find and delete a generic password in the login
/// keychain, the same commands the credential store uses.
/// </summary>
public sealed class MacOsSecureCredentialStorageDiagnosticsService : ISecureCredentialStorageDiagnosticsService
{
    private const string ToolName = "security";
    private static readonly string[] ProbeItem =
    [
        "-a", SecureCredentialStorageRoundTripProbe.ProbeAccount,
        "-s", SecureCredentialStorageRoundTripProbe.ServiceName
    ];

    private readonly ISecureCredentialStorageCommandRunner _runner;

    public MacOsSecureCredentialStorageDiagnosticsService(ISecureCredentialStorageCommandRunner runner)
    {
        _runner = runner;
    }

    public Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        return SecureCredentialStorageRoundTripProbe.RunAsync(
            _runner,
            ToolName,
            value => (["add-generic-password", .. ProbeItem, "-w", value, "-U"], null),
            ["find-generic-password", .. ProbeItem, "-w"],
            ["delete-generic-password", .. ProbeItem],
            "Make sure the login keychain is unlocked.",
            cancellationToken);
    }
}
