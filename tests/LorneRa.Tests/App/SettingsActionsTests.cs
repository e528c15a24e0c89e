/*
 * Drives the settings actions (clearing logs, deleting the stored API token, deleting the
 * cloudflared binary) against fakes under a temp root. One FakeCloudflared object acts as binary
 * manager, process cleaner and record of every process started, so tests read download, start and
 * running counts from it. The real tunnel, managed tunnel and session services sit on top of that
 * fake and are shared with the settings service, so the links they start decide whether the binary
 * may be deleted.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Services.Settings;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains.Cloudflare;
using LorneRa.Hosting.Services.Sharing;
using LorneRa.Tests.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.App;

public sealed class SettingsActionsTests : IDisposable
{
    private readonly string _root =
        Path.Combine(Path.GetTempPath(), "lornera-settings-tests-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryCredentialStore _credentials = new();
    private readonly FakeCloudflared _cloudflared;
    private readonly TunnelProxyService _proxy = new();
    private readonly TunnelService _tunnels;
    private readonly ManagedTunnelService _managedTunnels;
    private readonly PublicLinkSessionService _sessions;

    public SettingsActionsTests()
    {
        _cloudflared = new FakeCloudflared(BinaryPath);
        // Quick and managed tunnels get separate process factories, but both kinds register with
        // the same fake, so Running counts processes of either kind.
        _tunnels = new TunnelService(_cloudflared, _cloudflared, () => new QuickProcess(_cloudflared), _proxy);
        _managedTunnels = new ManagedTunnelService(_cloudflared, () => new ManagedProcess(_cloudflared), _proxy);
        _sessions = new PublicLinkSessionService(_tunnels, [_tunnels, _managedTunnels]);
    }

    public void Dispose()
    {
        _proxy.Dispose();
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    private string LogDirectory => Path.Combine(_root, "logs");

    private string BinaryPath => Path.Combine(_root, "data", "bin", "cloudflared");

    [Fact]
    public async Task ClearLogs_DeletesTheLogFiles_AndKeepsEverythingElse()
    {
        Directory.CreateDirectory(LogDirectory);
        foreach (var name in new[] { "lornera.log", "lornera.1.log", "notes.txt" })
        {
            await File.WriteAllTextAsync(Path.Combine(LogDirectory, name), "entry");
        }

        var service = CreateService();
        await service.ClearLogsAsync();

        // Only files named like the logger's output are removed, so notes.txt survives. The second
        // call runs with the log folder gone and must complete without throwing.
        Assert.Equal("notes.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(LogDirectory))));
        Directory.Delete(LogDirectory, recursive: true);
        await service.ClearLogsAsync();
    }

    [Fact]
    public async Task DeleteApiToken_ForgetsTheStoredToken()
    {
        // The account service reads tokens from this in-memory store, so seeding it makes
        // HasApiTokenAsync report true.
        _credentials.Tokens["cloudflare"] = "token-value";
        var service = CreateService();
        Assert.True(await service.HasApiTokenAsync());

        await service.DeleteApiTokenAsync();

        Assert.False(await service.HasApiTokenAsync());
        // Deletion must remove the entry from the store itself, not only change what
        // HasApiTokenAsync reports.
        Assert.Empty(_credentials.Tokens);
    }

    [Fact]
    public async Task Cloudflared_CanBeDeletedOnceNoLinkIsLive_AndTheNextStartDownloadsItAgain()
    {
        // The binary exists up front, so the first two starts don't download, and Downloads later
        // counts only the re-download.
        Directory.CreateDirectory(Path.GetDirectoryName(BinaryPath)!);
        await File.WriteAllTextAsync(BinaryPath, "binary");
        var quick = new TunnelRequest { Port = 5173, OriginUrl = "http://127.0.0.1:5173" };
        var custom = new ManagedTunnelRequest
        {
            Port = 8080,
            OriginUrl = "http://127.0.0.1:8080",
            PublicUrl = "https://demo.example.test",
            TunnelToken = "tunnel-token"
        };
        var service = CreateService();
        await _sessions.StartAsync(quick);
        await _managedTunnels.StartAsync(custom);

        // The quick link is stopped (its process kept for reuse); the custom URL is still live.
        await _sessions.DeactivateAsync(quick.Port);
        // The quick process is still running (two running), and the live custom URL blocks
        // deletion: the delete call throws and leaves the file and both processes untouched.
        Assert.True(await service.HasCloudflareExecutableAsync());
        Assert.False(await service.CanDeleteCloudflareExecutableAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteCloudflareExecutableAsync());
        Assert.Equal((true, 2), (File.Exists(BinaryPath), _cloudflared.Running));

        await _sessions.DeactivateAsync(custom.Port);
        // With no link live, deletion is allowed. It removes the file, and the cleaner marks every
        // recorded process stopped, including the one kept for reuse.
        Assert.True(await service.CanDeleteCloudflareExecutableAsync());
        await service.DeleteCloudflareExecutableAsync();

        Assert.Equal((false, 0), (File.Exists(BinaryPath), _cloudflared.Running));
        Assert.False(await service.CanDeleteCloudflareExecutableAsync());

        // Both links start again with fresh processes from a binary downloaded again.
        await _sessions.StartAsync(quick);
        await _managedTunnels.StartAsync(custom);
        // After the restart the counts are one download for the missing file, four starts in all
        // and two processes running.
        Assert.Equal((true, 1, 4, 2), (File.Exists(BinaryPath), _cloudflared.Downloads, _cloudflared.Starts, _cloudflared.Running));
        Assert.Equal(2, (await _sessions.GetActiveTunnelsAsync()).Count(tunnel => tunnel.IsShareActive));
    }

    [Fact]
    public async Task ManagedStopAll_ForgetsTheTunnelsItStopped_WhenAnotherStopFails()
    {
        ManagedTunnelRequest Custom(int port) => new()
        {
            Port = port,
            OriginUrl = $"http://127.0.0.1:{port}",
            PublicUrl = $"https://app-{port}.example.test",
            TunnelToken = "tunnel-token"
        };
        // Only the directory is created. The first start has the fake write the file, and
        // File.WriteAllTextAsync cannot write into a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(BinaryPath)!);
        await _managedTunnels.StartAsync(Custom(8080));
        await _managedTunnels.StartAsync(Custom(8081));
        // Processes is in start order, so index 1 is the 8081 tunnel. Its stop throws, and it
        // stays running.
        _cloudflared.Processes[1].StopFails = true;

        // StopAllAsync lets the IOException through, yet the 8080 tunnel it did stop is dropped
        // from the active list.
        await Assert.ThrowsAsync<IOException>(_managedTunnels.StopAllAsync);

        // The stopped tunnel is not reused: the next start runs a fresh process.
        Assert.Equal(8081, Assert.Single(await _managedTunnels.GetActiveTunnelsAsync()).Port);
        await _managedTunnels.StartAsync(Custom(8080));
        Assert.Equal((3, true), (_cloudflared.Starts, _cloudflared.Processes[2].IsRunning));
    }

    private SettingsActionsService CreateService() => new(
        new NoFolders(),
        new TempAppData(Path.Combine(_root, "data")),
        new FixedLogDirectory(LogDirectory),
        new CloudflareAccountService(null!, _credentials, null!, NullLogger<CloudflareAccountService>.Instance),
        _cloudflared,
        _tunnels,
        _managedTunnels,
        _sessions);

    private sealed class FixedLogDirectory(string directory) : ISupportLogDirectoryProvider
    {
        public string GetLogDirectory() => directory;
    }

    /// <summary>
    /// cloudflared: the binary (downloaded when missing) and the processes started from it, which
    /// the cleaner kills.
    /// </summary>
    private sealed class FakeCloudflared(string path) : ITunnelBinaryManager, ITunnelProcessCleaner
    {
        public string BinaryPath => path;

        /// <summary>
        /// Counts only the EnsureBinaryAsync calls that found the file missing and wrote it.
        /// </summary>
        public int Downloads { get; private set; }

        /// <summary>
        /// Holds every process that has started, in start order. Entries stay after they stop, and
        /// nothing here removes them, so Starts only grows.
        /// </summary>
        public List<ManagedProcess> Processes { get; } = [];

        public int Starts => Processes.Count;

        public int Running => Processes.Count(process => process.IsRunning);

        public async Task<string> EnsureBinaryAsync(IProgress<TunnelBinarySetupProgress>? progress = null)
        {
            if (!File.Exists(path))
            {
                Downloads++;
                await File.WriteAllTextAsync(path, "binary");
            }

            return path;
        }

        /// <summary>
        /// Asserts that the cleaner is aimed at this binary, then marks every recorded process
        /// stopped, whichever service owns it.
        /// </summary>
        public Task StopByBinaryPathAsync(string binaryPath)
        {
            Assert.Equal(path, binaryPath);
            Processes.ForEach(process => process.IsRunning = false);
            return Task.CompletedTask;
        }
    }

    private class ManagedProcess(FakeCloudflared cloudflared) : IManagedTunnelProcess
    {
        public bool IsRunning { get; set; }

        public bool StopFails { get; set; }

        /// <summary>
        /// Fails the test if a start comes before the binary exists. The process adds itself to the
        /// fake's list only on a successful start.
        /// </summary>
        public Task StartAsync(string binaryPath, string tunnelToken, int port)
        {
            Assert.True(File.Exists(binaryPath));
            cloudflared.Processes.Add(this);
            IsRunning = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// With StopFails set, this throws before clearing IsRunning, so the process still counts
        /// as running.
        /// </summary>
        public Task StopAsync()
        {
            if (StopFails)
            {
                throw new IOException("cloudflared did not stop");
            }

            IsRunning = false;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Reuses the managed bookkeeping with an empty token and reports a public URL built from the
    /// port, such as app-5173 for port 5173.
    /// </summary>
    private sealed class QuickProcess(FakeCloudflared cloudflared) : ManagedProcess(cloudflared), ITunnelProcess, ITunnelProcessState
    {
        public async Task<TunnelResult> StartAsync(string binaryPath, TunnelRequest request)
        {
            await StartAsync(binaryPath, string.Empty, request.Port);
            return new TunnelResult { Port = request.Port, PublicUrl = $"https://app-{request.Port}.trycloudflare.com" };
        }
    }

    private sealed class NoFolders : IFolderLauncher
    {
        /// <summary>
        /// Throws so that any attempt to open a folder fails the test.
        /// </summary>
        public Task OpenFolderAsync(string path, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("not expected");
    }
}
