using LorneRa.App.Interfaces.Host;
using LorneRa.App.Services.Settings;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Interfaces.Sharing;
using LorneRa.Hosting.Services.CustomDomains.Cloudflare;
using LorneRa.Tests.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.App;

public sealed class SettingsActionsTests : IDisposable
{
    private readonly string _root =
        Path.Combine(Path.GetTempPath(), "lornera-settings-tests-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryCredentialStore _credentials = new();
    private readonly FakeSessions _sessions = new();
    private readonly RecordingCleaner _cleaner = new();

    public void Dispose()
    {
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

        Assert.Equal("notes.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(LogDirectory))));
        Directory.Delete(LogDirectory, recursive: true);
        await service.ClearLogsAsync();
    }

    [Fact]
    public async Task DeleteApiToken_ForgetsTheStoredToken()
    {
        _credentials.Tokens["cloudflare"] = "token-value";
        var service = CreateService();
        Assert.True(await service.HasApiTokenAsync());

        await service.DeleteApiTokenAsync();

        Assert.False(await service.HasApiTokenAsync());
        Assert.Empty(_credentials.Tokens);
    }

    [Fact]
    public async Task Cloudflared_CannotBeDeletedWhileATunnelRuns_ButCanOnceNoneDoes()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BinaryPath)!);
        await File.WriteAllTextAsync(BinaryPath, "binary");
        // A stopped link whose process is kept warm still runs cloudflared.
        _sessions.Tunnels.Add(new ActiveTunnel { Port = 5173, IsShareActive = false });
        var service = CreateService();

        Assert.True(await service.HasCloudflareExecutableAsync());
        Assert.False(await service.CanDeleteCloudflareExecutableAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteCloudflareExecutableAsync());
        Assert.True(File.Exists(BinaryPath));
        Assert.Empty(_cleaner.Paths);

        _sessions.Tunnels.Clear();
        Assert.True(await service.CanDeleteCloudflareExecutableAsync());
        await service.DeleteCloudflareExecutableAsync();

        Assert.False(File.Exists(BinaryPath));
        Assert.Equal(BinaryPath, Assert.Single(_cleaner.Paths));
        Assert.False(await service.HasCloudflareExecutableAsync());
        Assert.False(await service.CanDeleteCloudflareExecutableAsync());
    }

    private SettingsActionsService CreateService() => new(
        new NoFolders(),
        new TempAppData(Path.Combine(_root, "data")),
        new FixedLogDirectory(LogDirectory),
        new CloudflareAccountService(null!, _credentials, null!, NullLogger<CloudflareAccountService>.Instance),
        new FixedBinary(BinaryPath),
        _cleaner,
        _sessions);

    private sealed class FixedLogDirectory(string directory) : ISupportLogDirectoryProvider
    {
        public string GetLogDirectory() => directory;
    }

    private sealed class FixedBinary(string path) : ITunnelBinaryManager
    {
        public string BinaryPath => path;

        public Task<string> EnsureBinaryAsync(IProgress<TunnelBinarySetupProgress>? progress = null) =>
            throw new InvalidOperationException("not expected");
    }

    private sealed class RecordingCleaner : ITunnelProcessCleaner
    {
        public List<string> Paths { get; } = [];

        public Task StopByBinaryPathAsync(string binaryPath)
        {
            Paths.Add(binaryPath);
            return Task.CompletedTask;
        }
    }

    private sealed class NoFolders : IFolderLauncher
    {
        public Task OpenFolderAsync(string path, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("not expected");
    }

    private sealed class FakeSessions : IPublicLinkSessionService
    {
        public List<ActiveTunnel> Tunnels { get; } = [];

        public Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync() =>
            Task.FromResult<IReadOnlyList<ActiveTunnel>>(Tunnels.ToArray());

        public Task<TunnelResult> StartAsync(TunnelRequest request) => throw new InvalidOperationException("not expected");

        public Task DeactivateAsync(int port) => throw new InvalidOperationException("not expected");

        public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection) =>
            throw new InvalidOperationException("not expected");
    }
}
