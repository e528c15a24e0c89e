/*
 * Checks LinuxSecureCredentialStorageDiagnosticsService against a scripted runner that imitates
 * secret-tool in four keyring states. Health requires the looked-up value to match the stored one.
 * Per the test data, a clear command is expected when commands complete, and not when they time
 * out or the tool is missing.
 */
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains;

namespace LorneRa.Tests.Hosting;

public sealed class SecureCredentialStorageDiagnosticsTests
{
    [Theory]
    [InlineData("healthy", true, true)]
    [InlineData("wrong value", false, true)]
    [InlineData("store timed out", false, false)]
    [InlineData("no tool", false, false)]
    public async Task Keyring_is_healthy_only_when_the_stored_value_reads_back(string keyring, bool healthy, bool cleared)
    {
        var runner = new ScriptedSecretTool(keyring);

        var result = await new LinuxSecureCredentialStorageDiagnosticsService(runner).CheckAsync();

        Assert.Equal(healthy, result.IsHealthy);
        Assert.Equal(cleared, runner.Commands.Contains("clear"));
    }

    private sealed class ScriptedSecretTool(string keyring) : ISecureCredentialStorageCommandRunner
    {
        /// <summary>
        /// Keeps the first standard input seen, which is the value the store call sends, so that
        /// lookup can echo it back.
        /// </summary>
        private string? _stored;

        public List<string> Commands { get; } = [];

        public Task<SecureCredentialStorageCommandResult> RunAsync(
            string fileName, IReadOnlyList<string> arguments, string? standardInput, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            if (keyring == "no tool")
                throw new InvalidOperationException("secret-tool is not installed");
            // The first argument is the subcommand; recording it lets the test see whether clear
            // was issued.
            Commands.Add(arguments[0]);
            _stored ??= standardInput;
            // lookup prints the stored value with a trailing newline, or "other" in the
            // wrong-value state; every other command prints nothing.
            var output = arguments[0] == "lookup" ? (keyring == "wrong value" ? "other" : _stored) + "\n" : "";
            return Task.FromResult(new SecureCredentialStorageCommandResult(0, output, "", keyring == "store timed out"));
        }
    }
}
