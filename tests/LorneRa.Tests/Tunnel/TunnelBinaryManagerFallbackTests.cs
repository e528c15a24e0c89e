using System.Runtime.InteropServices;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Host.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class TunnelBinaryManagerFallbackTests : IDisposable
{
    private static readonly byte[] LatestBytes = "latest cloudflared"u8.ToArray();
    private readonly string _directory = Directory.CreateTempSubdirectory("lornera-bin-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task A_failed_pinned_download_installs_the_latest_release_once_and_then_reuses_it()
    {
        var pinned = Target("2026.3.0", new string('a', 64));
        var latest = Target("2026.9.9", Sha256(LatestBytes));
        var downloader = new FakeDownloader(target => target == latest ? LatestBytes : throw new HttpRequestException("offline"));
        var releases = new FakeReleaseClient(latest);
        var manager = CreateManager(pinned, downloader, releases);

        var path = await manager.EnsureBinaryAsync();
        var again = await manager.EnsureBinaryAsync();

        Assert.Equal(path, again);
        Assert.Equal(LatestBytes, await File.ReadAllBytesAsync(path));
        Assert.Contains("\"Version\":\"2026.9.9\"", await File.ReadAllTextAsync(path + ".install.json"));
        // The second run tried the pinned release again, then took the verified fallback on disk.
        Assert.Equal(1, releases.Calls);
        Assert.Equal([pinned, latest, pinned], downloader.Requested);
    }

    [Fact]
    public async Task A_hash_mismatch_is_not_answered_with_the_fallback()
    {
        var pinned = Target("2026.3.0", new string('a', 64));
        var releases = new FakeReleaseClient(Target("2026.9.9", Sha256(LatestBytes)));
        var downloader = new FakeDownloader(_ => throw new CloudflaredBinaryHashMismatchException("asset", "a", "b"));

        await Assert.ThrowsAsync<CloudflaredBinaryHashMismatchException>(() => CreateManager(pinned, downloader, releases).EnsureBinaryAsync());
        Assert.Equal(0, releases.Calls);
    }

    [Fact]
    public async Task Without_a_latest_release_the_pinned_failure_is_reported()
    {
        var pinned = Target("2026.3.0", new string('a', 64));
        var downloader = new FakeDownloader(_ => throw new HttpRequestException("offline"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateManager(pinned, downloader, new FakeReleaseClient(null)).EnsureBinaryAsync());
        Assert.IsType<HttpRequestException>(error.InnerException);
    }

    private TunnelBinaryManager CreateManager(CloudflaredBinaryTarget pinned, FakeDownloader downloader, FakeReleaseClient releases) =>
        new(_directory, new FixedTargetResolver(pinned), downloader, releases, new NoopInstaller(), new Sha256FileHashService());

    private static CloudflaredBinaryTarget Target(string version, string sha256) =>
        new(version, CloudflaredOperatingSystem.Linux, Architecture.X64, "cloudflared", "cloudflared-linux-amd64", "http://127.0.0.1:9/" + version, sha256, CloudflaredBinaryPackageKind.Executable, null);

    private static string Sha256(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    private sealed class FixedTargetResolver(CloudflaredBinaryTarget target) : ICloudflaredTargetResolver
    {
        public CloudflaredBinaryTarget ResolveCurrentTarget() => target;
    }

    private sealed class FakeDownloader(Func<CloudflaredBinaryTarget, byte[]> content) : ICloudflaredBinaryDownloader
    {
        public List<CloudflaredBinaryTarget> Requested { get; } = [];

        public Task DownloadAsync(CloudflaredBinaryTarget target, string destinationPath, IProgress<TunnelBinarySetupProgress>? progress)
        {
            Requested.Add(target);
            return File.WriteAllBytesAsync(destinationPath, content(target));
        }
    }

    private sealed class FakeReleaseClient(CloudflaredBinaryTarget? latest) : ICloudflaredReleaseClient
    {
        public int Calls { get; private set; }

        public Task<CloudflaredBinaryTarget?> TryGetLatestTargetAsync(CloudflaredBinaryTarget pinnedTarget)
        {
            Calls++;
            return Task.FromResult(latest);
        }
    }

    private sealed class NoopInstaller : ITunnelBinaryInstaller
    {
        public Task InstallAsync(string binaryPath) => Task.CompletedTask;
    }
}
