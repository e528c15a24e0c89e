using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Stores a random value under a probe account with the OS tool, reads it back and clears it
/// again. Storage counts as healthy only when the value read back is the one stored.
/// </summary>
internal static class SecureCredentialStorageRoundTripProbe
{
    public const string ProbeAccount = "lornera-storage-check";
    public const string ServiceName = "LorneRa.CustomDomains";
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    public static async Task<SecureCredentialStorageDiagnosticResult> RunAsync(
        ISecureCredentialStorageCommandRunner runner,
        string toolName,
        Func<string, (IReadOnlyList<string> Arguments, string? StandardInput)> store,
        IReadOnlyList<string> lookupArguments,
        IReadOnlyList<string> clearArguments,
        string unavailableHint,
        CancellationToken cancellationToken)
    {
        var probeValue = Guid.NewGuid().ToString("N");
        var (storeArguments, storeInput) = store(probeValue);
        var stored = false;
        try
        {
            var storeResult = await runner
                .RunAsync(toolName, storeArguments, storeInput, CommandTimeout, cancellationToken)
                .ConfigureAwait(false);
            if (storeResult.TimedOut)
            {
                return Unhealthy($"{toolName} did not answer in time. {unavailableHint}");
            }

            if (storeResult.ExitCode != 0)
            {
                return Unhealthy($"{toolName} could not save a test value. {unavailableHint}");
            }

            stored = true;
            var lookupResult = await runner
                .RunAsync(toolName, lookupArguments, null, CommandTimeout, cancellationToken)
                .ConfigureAwait(false);
            // The tools end their output with a line break, as the credential store also expects.
            return !lookupResult.TimedOut &&
                   lookupResult.ExitCode == 0 &&
                   lookupResult.StandardOutput.TrimEnd('\r', '\n') == probeValue
                ? new SecureCredentialStorageDiagnosticResult(true, "Secure credential storage is available.")
                : Unhealthy($"{toolName} could not read back a test value. {unavailableHint}");
        }
        catch (InvalidOperationException)
        {
            // The runner throws this when the tool cannot be started.
            return Unhealthy($"{toolName} is not available on this computer. {unavailableHint}");
        }
        finally
        {
            if (stored)
            {
                try
                {
                    await runner.RunAsync(toolName, clearArguments, null, CommandTimeout, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // Best effort: a leftover probe value holds no secret.
                }
            }
        }
    }

    public static SecureCredentialStorageDiagnosticResult Unhealthy(string message) => new(false, message);
}
