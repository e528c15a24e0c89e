/*
 * Drives SecureCredentialStorageCommandRunner with real Unix tools. cat shows that standard input
 * reaches the process and its output comes back, sleep under a short timeout shows TimedOut, and
 * an absent tool shows the thrown InvalidOperationException.
 */
using LorneRa.Hosting.Services.CustomDomains;

namespace LorneRa.Tests.Hosting;

public sealed class SecureCredentialStorageCommandRunnerTests
{
    [Fact]
    public async Task Runner_pipes_input_stops_a_hung_tool_and_reports_a_missing_one()
    {
        if (OperatingSystem.IsWindows())
            return;
        var runner = new SecureCredentialStorageCommandRunner();

        var echoed = await runner.RunAsync("cat", [], "secret\n", TimeSpan.FromSeconds(10));
        Assert.Equal((0, "secret\n", false), (echoed.ExitCode, echoed.StandardOutput, echoed.TimedOut));

        var hung = await runner.RunAsync("sleep", ["30"], null, TimeSpan.FromMilliseconds(200));
        Assert.True(hung.TimedOut);

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => runner.RunAsync("lornera-no-such-tool", [], null, TimeSpan.FromSeconds(1)));
    }
}
