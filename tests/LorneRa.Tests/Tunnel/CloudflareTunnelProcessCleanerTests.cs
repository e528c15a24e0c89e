/*
 * Checks that the cleaner stops only processes whose executable is the given binary path. A copy
 * of /bin/sleep named cloudflared runs beside a plain sleep, and after the cleaner runs only the
 * copy may have exited. The test returns without checking on machines that are not Linux or have
 * no /bin/sleep.
 */
using System.Diagnostics;
using LorneRa.Core.Services.Host.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class CloudflareTunnelProcessCleanerTests
{
    [Fact]
    public async Task Only_processes_started_from_the_binary_path_are_stopped()
    {
        if (!OperatingSystem.IsLinux() || !File.Exists("/bin/sleep"))
        {
            return;
        }

        var directory = Directory.CreateTempSubdirectory("lornera-cleaner-").FullName;
        var binaryPath = Path.Combine(directory, "cloudflared");
        File.Copy("/bin/sleep", binaryPath);
        // The copy gets the source file's mode so it keeps its execute bits and Process.Start can
        // launch it.
        File.SetUnixFileMode(binaryPath, File.GetUnixFileMode("/bin/sleep"));
        using var ours = Process.Start(binaryPath, "30");
        using var other = Process.Start("/bin/sleep", "30");
        try
        {
            Assert.False(ours.HasExited);
            await new CloudflareTunnelProcessCleaner().StopByBinaryPathAsync(binaryPath);

            Assert.True(ours.HasExited);
            Assert.False(other.HasExited);
        }
        finally
        {
            // Both processes sleep for 30 seconds, so they are killed here so that none outlives
            // the test.
            other.Kill();
            if (!ours.HasExited)
            {
                ours.Kill();
            }

            Directory.Delete(directory, recursive: true);
        }
    }
}
