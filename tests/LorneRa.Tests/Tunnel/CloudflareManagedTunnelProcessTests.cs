/*
 * Runs CloudflareManagedTunnelProcess against a shell script that checks its arguments, reads the
 * token from the file named after --token-file, and echoes the token in its log lines. One test
 * checks that a successful start leaves the token directory empty and logs the token only in
 * redacted form. The other checks that an exit before connecting fails the start with redacted
 * output and still removes the token file. Both return early on Windows.
 */
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Services.Host.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Tunnel;

public sealed class CloudflareManagedTunnelProcessTests : IDisposable
{
    // Stands in for cloudflared: reads the token file named after --token-file and prints it back.
    private const string FakeCloudflared = """
        #!/bin/sh
        [ "$1 $2 $3" = "tunnel run --token-file" ] || exit 2
        token=$(cat "$4")
        echo "INF Starting tunnel token=$token" >&2
        [ "$token" = "refused-token" ] && { echo "ERR Unauthorized: $token" >&2; exit 3; }
        echo "INF Registered tunnel connection connIndex=0 connection=1 event=0 ip=127.0.0.1 location=test protocol=quic" >&2
        exec sleep 30
        """;

    private readonly string _directory = Directory.CreateTempSubdirectory("lornera-managed-").FullName;
    /// <summary>
    /// Collects every formatted log line so tests can search them for the token.
    /// </summary>
    private readonly ListLogger _logger = new();

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task The_token_goes_through_a_file_that_is_gone_once_connected_and_is_never_logged()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var process = CreateProcess(out var binaryPath, out var tokenDirectory);

        // The token is passed with surrounding spaces; the checks below look only for its inner
        // text.
        await process.StartAsync(binaryPath, "  secret-token-123 ", 3000);
        try
        {
            // By the time StartAsync returns, the token file is already gone from the runtime
            // directory.
            Assert.Empty(Directory.GetFiles(tokenDirectory));
            // The script's token line reaches the log with the token replaced by the placeholder.
            Assert.Contains(_logger.Lines, line => line.Contains("token=<redacted tunnel token>"));
            Assert.DoesNotContain(_logger.Lines, line => line.Contains("secret-token-123"));
        }
        finally
        {
            await process.StopAsync();
        }
    }

    [Fact]
    public async Task An_exit_before_connecting_fails_the_start_with_the_redacted_output()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var process = CreateProcess(out var binaryPath, out var tokenDirectory);

        // The script answers this token with an Unauthorized line and exit code 3, before any
        // registered connection.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => process.StartAsync(binaryPath, "refused-token", 3000));

        Assert.Contains("exited with code 3", error.Message);
        Assert.Contains("ERR Unauthorized: <redacted tunnel token>", error.Message);
        Assert.DoesNotContain("refused-token", error.Message);
        // The token file is removed on the failure path too.
        Assert.Empty(Directory.GetFiles(tokenDirectory));
    }

    private CloudflareManagedTunnelProcess CreateProcess(out string binaryPath, out string tokenDirectory)
    {
        binaryPath = Path.Combine(_directory, "cloudflared");
        // Windows line endings are replaced so sh can parse the shebang and the commands, and a
        // newline ends the last line.
        File.WriteAllText(binaryPath, FakeCloudflared.Replace("\r\n", "\n") + "\n");
        File.SetUnixFileMode(binaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var tokenFiles = new ManagedTunnelTokenFileService(
            new FixedAppDataPath(_directory),
            new ManagedTunnelTokenFilePermissionService(),
            TimeProvider.System,
            NullLogger<ManagedTunnelTokenFileService>.Instance);
        // The directory comes from the same token-file service the process uses, so the tests
        // inspect where tokens are written.
        tokenDirectory = tokenFiles.GetRuntimeDirectory();
        return new CloudflareManagedTunnelProcess(tokenFiles, _logger);
    }

    private sealed class FixedAppDataPath(string directory) : IAppDataPathProvider
    {
        public string GetAppDataDirectory() => directory;
    }

    /// <summary>
    /// Log and Lines both lock the list, and Lines returns a copy, so tests can read while output
    /// lines are still being logged.
    /// </summary>
    private sealed class ListLogger : ILogger<CloudflareManagedTunnelProcess>
    {
        private readonly List<string> _lines = [];

        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (_lines)
                {
                    return _lines.ToArray();
                }
            }
        }

        /// <summary>
        /// Scopes are not tracked; only the formatted messages matter here.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (_lines)
            {
                _lines.Add(formatter(state, exception));
            }
        }
    }
}
