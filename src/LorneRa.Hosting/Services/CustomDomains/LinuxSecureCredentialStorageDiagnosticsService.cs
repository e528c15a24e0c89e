using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Checks that secret-tool can store, look up and clear a value in the Secret Service keyring,
/// the same commands the credential store uses.
/// </summary>
public sealed class LinuxSecureCredentialStorageDiagnosticsService : ISecureCredentialStorageDiagnosticsService
{
    private const string ToolName = "secret-tool";
    private static readonly string[] ProbeAttributes =
    [
        "application", "LorneRa",
        "service", SecureCredentialStorageRoundTripProbe.ServiceName,
        "account", SecureCredentialStorageRoundTripProbe.ProbeAccount
    ];

    private readonly ISecureCredentialStorageCommandRunner _runner;

    public LinuxSecureCredentialStorageDiagnosticsService(ISecureCredentialStorageCommandRunner runner)
    {
        _runner = runner;
    }

    public Task<SecureCredentialStorageDiagnosticResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // secret-tool store reads the value from standard input.
        return SecureCredentialStorageRoundTripProbe.RunAsync(
            _runner,
            ToolName,
            value => (["store", "--label", "LorneRa storage check", .. ProbeAttributes], value),
            ["lookup", .. ProbeAttributes],
            ["clear", .. ProbeAttributes],
            "Install secret-tool (libsecret) and make sure a keyring such as GNOME Keyring is running and unlocked.",
            cancellationToken);
    }
}
