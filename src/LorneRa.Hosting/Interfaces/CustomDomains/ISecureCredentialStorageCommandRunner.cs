/*
 * Runs an external program by file name with an argument list, optional text for standard input
 * and a time limit, and returns its result.
 */
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ISecureCredentialStorageCommandRunner
{
    Task<SecureCredentialStorageCommandResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
