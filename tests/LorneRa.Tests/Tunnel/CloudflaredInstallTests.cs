/*
 * Drives TunnelBinaryManager against the loopback server and a temporary directory to check
 * installing, hash checking, falling back to the latest release, and error reporting. Each test
 * maps asset bytes and release JSON on the server. It then builds a manager whose manifest holds
 * one target, made by changing this machine's real target, and inspects the directory, the install
 * metadata file and the request counts per path. The server, client and directory are shared by
 * the test's members and released in Dispose.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Host.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class CloudflaredInstallTests : IDisposable
{
    /// <summary>
    /// The two script bodies differ, so the installed bytes and their hashes show which asset was
    /// chosen.
    /// </summary>
    private static readonly byte[] PinnedBinary = "#!/bin/sh\necho pinned\n"u8.ToArray();
    private static readonly byte[] LatestBinary = "#!/bin/sh\necho latest\n"u8.ToArray();
    private readonly LocalHttpServer _server = new();
    private readonly HttpClient _httpClient = new();
    private readonly string _directory = Directory.CreateTempSubdirectory("lornera-install-").FullName;
    // This machine's entry of the real manifest, so the resolver and asset names are the real ones.
    private readonly CloudflaredBinaryTarget _platformTarget =
        new CloudflaredTargetResolver(new PinnedCloudflaredBinaryManifest()).ResolveCurrentTarget();

    public void Dispose()
    {
        _server.Dispose();
        _httpClient.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Theory]
    [InlineData(CloudflaredBinaryPackageKind.Executable)]
    [InlineData(CloudflaredBinaryPackageKind.TarGzip)]
    public async Task An_empty_directory_gets_a_verified_binary_and_a_second_run_downloads_nothing(CloudflaredBinaryPackageKind kind)
    {
        // For TarGzip the hash is taken over the whole archive, not the extracted binary. The
        // entry is stored as "./cloudflared" while the target names "cloudflared", so the test
        // expects the extractor to match despite the leading "./".
        var asset = kind == CloudflaredBinaryPackageKind.TarGzip ? CreateTarGzip("./cloudflared", PinnedBinary) : PinnedBinary;
        _server.MapBytes("/assets/pinned", asset);
        var pinned = _platformTarget with
        {
            DownloadUrl = _server.BaseUrl + "/assets/pinned",
            Sha256 = Sha256(asset),
            PackageKind = kind,
            PackageEntryName = kind == CloudflaredBinaryPackageKind.TarGzip ? "cloudflared" : null
        };
        var manager = CreateManager(pinned);
        var phases = new List<TunnelBinarySetupPhase>();

        // Only the first run reports progress. A hit count of 1 for the asset shows that the
        // second run reused the installed file.
        var path = await manager.EnsureBinaryAsync(new SyncProgress(progress => phases.Add(progress.Phase)));
        await manager.EnsureBinaryAsync();

        Assert.Equal(PinnedBinary, await File.ReadAllBytesAsync(path));
        Assert.True(File.Exists(path + ".install.json"));
        // Apart from the metadata file only the binary remains, so no temporary download or
        // archive may be left behind.
        Assert.Single(Directory.GetFiles(_directory), file => !file.EndsWith(".install.json", StringComparison.Ordinal));
        if (!OperatingSystem.IsWindows())
        {
            Assert.True(File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute));
        }

        Assert.Equal(1, _server.Hits["/assets/pinned"]);
        Assert.Contains(TunnelBinarySetupPhase.Downloading, phases);
        Assert.Contains(TunnelBinarySetupPhase.Verifying, phases);
        // Ready has to be the last phase reported, after the download and verification phases.
        Assert.Equal(TunnelBinarySetupPhase.Ready, phases[^1]);
    }

    [Fact]
    public async Task A_download_with_the_wrong_hash_is_refused_and_not_installed()
    {
        _server.MapBytes("/assets/pinned", PinnedBinary);
        // The pinned hash belongs to the other body, so the downloaded bytes cannot pass
        // verification.
        var pinned = _platformTarget with { DownloadUrl = _server.BaseUrl + "/assets/pinned", Sha256 = Sha256(LatestBinary) };

        await Assert.ThrowsAsync<CloudflaredBinaryHashMismatchException>(() => CreateManager(pinned).EnsureBinaryAsync());

        // A mismatch leaves no file at all, not even metadata, and is not followed by a request
        // for the latest release.
        Assert.Empty(Directory.GetFiles(_directory));
        Assert.False(_server.Hits.ContainsKey("/releases/latest"));
    }

    [Fact]
    public async Task When_the_pinned_asset_is_missing_the_latest_release_asset_is_installed_once_and_reused()
    {
        _server.MapBytes("/assets/latest", LatestBinary);
        // Only the asset named after this platform's asset name may be picked. The other asset's
        // digest matches the pinned bytes, so choosing by digest would install the wrong file. The
        // chosen digest is upper case, so the comparison must ignore case.
        MapRelease(
            new { name = "cloudflared-other", browser_download_url = _server.BaseUrl + "/assets/other", digest = "sha256:" + Sha256(PinnedBinary) },
            new { name = _platformTarget.AssetName, browser_download_url = _server.BaseUrl + "/assets/latest", digest = "sha256:" + Sha256(LatestBinary).ToUpperInvariant() });
        // /assets/pinned is never mapped, so the server answers 404 and the manager turns to the
        // latest release.
        var manager = CreateManager(_platformTarget with { DownloadUrl = _server.BaseUrl + "/assets/pinned" });

        var path = await manager.EnsureBinaryAsync();
        await manager.EnsureBinaryAsync();

        Assert.Equal(LatestBinary, await File.ReadAllBytesAsync(path));
        // The release tag_name is recorded as the installed Version in the metadata file.
        Assert.Contains("\"Version\":\"2026.9.9\"", await File.ReadAllTextAsync(path + ".install.json"));
        // The second run tried the pinned asset again, then kept the verified fallback on disk.
        Assert.Equal((2, 1, 1), (_server.Hits["/assets/pinned"], _server.Hits["/releases/latest"], _server.Hits["/assets/latest"]));
    }

    [Fact]
    public async Task Without_a_latest_release_the_pinned_failure_is_reported()
    {
        // Neither the pinned asset nor a release is mapped, so both requests get 404.
        var manager = CreateManager(_platformTarget with { DownloadUrl = _server.BaseUrl + "/assets/pinned" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.EnsureBinaryAsync());

        // The error that surfaces is the pinned download's HttpRequestException, wrapped, not the
        // failed release lookup.
        Assert.IsType<HttpRequestException>(error.InnerException);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("sha256:abc")]
    public async Task A_latest_asset_without_a_sha256_digest_is_not_offered(string? digest)
    {
        // A missing digest and a digest too short to be a SHA-256 hex string both make the client
        // offer nothing.
        MapRelease(new { name = _platformTarget.AssetName, browser_download_url = _server.BaseUrl + "/assets/latest", digest });

        var latest = await new GitHubCloudflaredReleaseClient(_httpClient, _server.BaseUrl + "/releases/latest").TryGetLatestTargetAsync(_platformTarget);

        Assert.Null(latest);
    }

    private void MapRelease(params object[] assets)
    {
        // tag_name and each asset's name, browser_download_url and digest are the only fields the
        // release JSON carries.
        var json = System.Text.Json.JsonSerializer.Serialize(new { tag_name = "2026.9.9", assets });
        _server.MapBytes("/releases/latest", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// One hash service serves both the downloader and the manager, and every component shares the
    /// test's HttpClient and release URL.
    /// </summary>
    private TunnelBinaryManager CreateManager(CloudflaredBinaryTarget pinned)
    {
        var hashService = new Sha256FileHashService();
        return new TunnelBinaryManager(
            _directory,
            new CloudflaredTargetResolver(new SingleTargetManifest(pinned)),
            new CloudflaredBinaryDownloader(_httpClient, new CloudflaredPackageExtractor(), hashService),
            new GitHubCloudflaredReleaseClient(_httpClient, _server.BaseUrl + "/releases/latest"),
            new CloudflareTunnelBinaryInstaller(),
            hashService);
    }

    private static byte[] CreateTarGzip(string entryName, byte[] content)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer readable. The inner using block has to end before ToArray so
        // the tar end and gzip footer are written.
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new TarWriter(gzip))
        {
            // A directory entry comes before the file, so the extractor has to skip entries that
            // are not the binary.
            writer.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./"));
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, entryName) { DataStream = new MemoryStream(content) });
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Lower-case hex, for example "ab12…" rather than "AB12…", as the pinned targets here carry
    /// it.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Manifest whose version and only target come from the given target.
    /// </summary>
    private sealed class SingleTargetManifest(CloudflaredBinaryTarget target) : ICloudflaredBinaryManifest
    {
        public string Version => target.Version;

        public IReadOnlyList<CloudflaredBinaryTarget> Targets => [target];
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a synchronization context or the thread pool, so
    /// they could arrive after the await. This calls back inline, so the phase list is complete
    /// when EnsureBinaryAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<TunnelBinarySetupProgress> report) : IProgress<TunnelBinarySetupProgress>
    {
        public void Report(TunnelBinarySetupProgress value) => report(value);
    }
}
