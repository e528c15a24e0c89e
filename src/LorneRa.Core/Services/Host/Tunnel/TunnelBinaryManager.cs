/*
 * Makes sure a verified cloudflared binary sits in a storage folder and returns its path.
 * EnsureBinaryAsync resolves this machine's target and keeps an existing file if its hash checks
 * pass. Otherwise it downloads and installs the pinned target. If that fails for any reason other
 * than a hash mismatch, it accepts an earlier non-pinned install or downloads the latest release.
 * Each install writes a JSON marker next to the binary recording version, asset name, asset hash
 * and installed-file hash, and later checks read it. Progress goes from Checking through the
 * downloader's own reports, Installing and WritingMetadata, to Ready at 100.
 */
using System.Text.Json;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics.CodeAnalysis;

namespace LorneRa.Core.Services.Host.Tunnel;

public sealed class TunnelBinaryManager : ITunnelBinaryManager
{
    /// <summary>
    /// This folder holds both the binary and its .install.json marker. EnsureBinaryAsync creates it
    /// on every call.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly ICloudflaredTargetResolver _targetResolver;
    private readonly ICloudflaredBinaryDownloader _downloader;
    private readonly ICloudflaredReleaseClient _releaseClient;
    private readonly ITunnelBinaryInstaller _installer;
    private readonly IFileHashService _hashService;
    private readonly ILogger<TunnelBinaryManager> _logger;

    /// <summary>
    /// Uses the per-user application data folder and swaps a null logger for a no-op logger.
    /// </summary>
    public TunnelBinaryManager(
        ICloudflaredTargetResolver targetResolver,
        ICloudflaredBinaryDownloader downloader,
        ICloudflaredReleaseClient releaseClient,
        ITunnelBinaryInstaller installer,
        IFileHashService hashService,
        ILogger<TunnelBinaryManager>? logger = null)
        : this(GetDefaultStorageDirectory(), targetResolver, downloader, releaseClient, installer, hashService, logger ?? NullLogger<TunnelBinaryManager>.Instance)
    {
    }

    /// <summary>
    /// This constructor takes the storage directory explicitly. The public one uses
    /// LorneRa/bin under the user's application data folder.
    /// </summary>
    internal TunnelBinaryManager(
        string storageDirectory,
        ICloudflaredTargetResolver targetResolver,
        ICloudflaredBinaryDownloader downloader,
        ICloudflaredReleaseClient releaseClient,
        ITunnelBinaryInstaller installer,
        IFileHashService hashService,
        ILogger<TunnelBinaryManager>? logger = null)
    {
        _storageDirectory = storageDirectory;
        _targetResolver = targetResolver;
        _downloader = downloader;
        _releaseClient = releaseClient;
        _installer = installer;
        _hashService = hashService;
        _logger = logger ?? NullLogger<TunnelBinaryManager>.Instance;
    }

    /// <summary>
    /// Gets the full path to the tunnel binary for the current target.
    /// </summary>
    public string BinaryPath => Path.Combine(_storageDirectory, _targetResolver.ResolveCurrentTarget().BinaryName); 

    public async Task<string> EnsureBinaryAsync(
        IProgress<TunnelBinarySetupProgress>? progress = null)
    {
        // The folder must exist before the downloader and the marker writer use paths inside it.
        // If it already exists, the call has no effect.
        Directory.CreateDirectory(_storageDirectory);
        var target = _targetResolver.ResolveCurrentTarget();
        var path = Path.Combine(_storageDirectory, target.BinaryName);

        progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Checking));
        // Both outcomes return the same path, but after a fallback the file there may be a version
        // other than the pinned one.
        if (await ExistingBinaryIsValidAsync(path, target).ConfigureAwait(false))
        {
            _logger.LogInformation(
                "Using verified cloudflared binary path={BinaryPath} version={Version} asset={AssetName}",
                path,
                target.Version,
                target.AssetName);
            progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Ready, 100));
            return path;
        }

        // Ready is reported only after a successful install, because failures propagate out of
        // this call.
        await DownloadInstallableTargetAsync(target, path, progress).ConfigureAwait(false);
        progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Ready, 100));
        return path;
    }

    private async Task<bool> ExistingBinaryIsValidAsync(string path, CloudflaredBinaryTarget target)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // For packaged assets the extracted file cannot match the archive hash, so the marker is
        // used instead. The marker must name the pinned version, asset and asset hash, and the
        // file must match the marker's recorded binary hash. The && short-circuits, so the file is
        // hashed only when the marker fits. A marker left by a latest-release install fails this
        // check, which triggers a new download attempt.
        if (target.PackageKind != CloudflaredBinaryPackageKind.Executable)
        {
            var marker = await TryReadInstallMarkerAsync(path).ConfigureAwait(false);
            return marker != null
                && MarkerMatchesTarget(marker, target)
                && await MarkerBinaryHashMatchesAsync(path, marker).ConfigureAwait(false);
        }

        // For executables the downloaded asset is the binary itself, so its hash is compared
        // directly with the manifest and the marker is ignored. The comparison ignores case.
        var actualSha256 = await _hashService.ComputeSha256Async(path).ConfigureAwait(false);
        var isValid = string.Equals(actualSha256, target.Sha256, StringComparison.OrdinalIgnoreCase);
        if (!isValid)
        {
            _logger.LogWarning(
                "Existing cloudflared binary failed SHA256 validation path={BinaryPath} expected={ExpectedSha256} actual={ActualSha256}",
                path,
                target.Sha256,
                actualSha256);
        }

        return isValid;
    }

    private async Task<bool> ExistingFallbackBinaryIsValidAsync(string path, CloudflaredBinaryTarget pinnedTarget)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // A fallback install is accepted only through its marker. Without a marker, the file
        // cannot be matched to any known build.
        var marker = await TryReadInstallMarkerAsync(path).ConfigureAwait(false);
        if (marker == null)
        {
            return false;
        }

        // The marker must name the same asset as the pinned target but a different version, and
        // its package hash must have SHA-256 form. A pinned-version marker is rejected here
        // because ExistingBinaryIsValidAsync has already failed this file. For example, asset
        // cloudflared-linux-amd64 with a newer marker version moves on to the hash check, while
        // the pinned version returns false.
        if (!string.Equals(marker.AssetName, pinnedTarget.AssetName, StringComparison.Ordinal)
            || string.Equals(marker.Version, pinnedTarget.Version, StringComparison.Ordinal)
            || !IsSha256(marker.PackageSha256))
        {
            return false;
        }

        var isValid = await MarkerBinaryHashMatchesAsync(path, marker).ConfigureAwait(false);
        if (isValid)
        {
            _logger.LogInformation(
                "Using verified fallback cloudflared binary path={BinaryPath} version={Version} asset={AssetName}",
                path,
                marker.Version,
                marker.AssetName);
        }

        return isValid;
    }

    /// <summary>
    /// Returns null, with a warning, when the marker is missing, unreadable or not valid JSON for
    /// the record. A JSON literal null also deserializes to null.
    /// </summary>
    private async Task<CloudflaredBinaryInstallMarker?> TryReadInstallMarkerAsync(string path)
    {
        var markerPath = GetInstallMarkerPath(path);
        if (!File.Exists(markerPath))
        {
            _logger.LogWarning(
                "Existing cloudflared binary is missing install marker path={BinaryPath} markerPath={MarkerPath}",
                path,
                markerPath);
            return null;
        }

        try
        {
            await using var markerStream = File.OpenRead(markerPath);
            return await JsonSerializer.DeserializeAsync<CloudflaredBinaryInstallMarker>(markerStream).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Existing cloudflared install marker could not be read markerPath={MarkerPath}",
                markerPath);
            return null;
        }
    }

    private bool MarkerMatchesTarget(
        CloudflaredBinaryInstallMarker marker,
        CloudflaredBinaryTarget target)
    {
        // Version and asset name must match exactly. The asset hash is compared ignoring case.
        if (!string.Equals(marker.Version, target.Version, StringComparison.Ordinal)
            || !string.Equals(marker.AssetName, target.AssetName, StringComparison.Ordinal)
            || !string.Equals(marker.PackageSha256, target.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Existing cloudflared install marker does not match pinned target markerPath={MarkerPath} asset={AssetName}",
                GetInstallMarkerPath(Path.Combine(_storageDirectory, target.BinaryName)),
                target.AssetName);
            return false;
        }

        return true;
    }

    private async Task<bool> MarkerBinaryHashMatchesAsync(
        string path,
        CloudflaredBinaryInstallMarker marker)
    {
        var actualSha256 = await _hashService.ComputeSha256Async(path).ConfigureAwait(false);
        // The file on disk must match the hash recorded at install time, ignoring case.
        var isValid = string.Equals(actualSha256, marker.BinarySha256, StringComparison.OrdinalIgnoreCase);
        if (!isValid)
        {
            _logger.LogWarning(
                "Existing packaged cloudflared binary failed installed SHA256 validation path={BinaryPath} expected={ExpectedSha256} actual={ActualSha256}",
                path,
                marker.BinarySha256,
                actualSha256);
        }

        return isValid;
    }

    private async Task DownloadInstallableTargetAsync(
        CloudflaredBinaryTarget pinnedTarget,
        string path,
        IProgress<TunnelBinarySetupProgress>? progress)
    {
        try
        {
            await DownloadAndInstallAsync(pinnedTarget, path, "pinned", progress).ConfigureAwait(false);
            return;
        }
        catch (CloudflaredBinaryHashMismatchException)
        {
            throw;
        }
        catch (Exception pinnedException)
        {
            _logger.LogWarning(
                pinnedException,
                "Pinned cloudflared download failed version={Version} asset={AssetName}",
                pinnedTarget.Version,
                pinnedTarget.AssetName);

            // Before any new download, an earlier latest-release install already at the path is
            // reused if its marker and hash check out.
            if (await ExistingFallbackBinaryIsValidAsync(path, pinnedTarget).ConfigureAwait(false))
            {
                return;
            }

            var latestTarget = await _releaseClient.TryGetLatestTargetAsync(pinnedTarget).ConfigureAwait(false);
            // When no latest target is available, the error thrown wraps the pinned failure.
            if (latestTarget == null)
            {
                throw new InvalidOperationException("Cloudflare tunnel binary could not be downloaded.", pinnedException);
            }

            try
            {
                await DownloadAndInstallAsync(latestTarget, path, "latest", progress).ConfigureAwait(false);
            }
            catch (Exception latestException)
            {
                throw new InvalidOperationException("Cloudflare tunnel binary could not be downloaded.", latestException);
            }
        }
    }

    /// <summary>
    /// The steps run in order: download to the path, install, then write the marker. The marker is
    /// therefore written only after download and install both complete. The source string appears
    /// only in the logs.
    /// </summary>
    private async Task DownloadAndInstallAsync(
        CloudflaredBinaryTarget target,
        string path,
        string source,
        IProgress<TunnelBinarySetupProgress>? progress)
    {
        _logger.LogInformation(
            "Installing cloudflared source={Source} version={Version} asset={AssetName}",
            source,
            target.Version,
            target.AssetName);
        await _downloader.DownloadAsync(target, path, progress).ConfigureAwait(false);
        progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Installing));
        await _installer.InstallAsync(path).ConfigureAwait(false);
        progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.WritingMetadata));
        await WriteInstallMarkerAsync(path, target).ConfigureAwait(false);
        _logger.LogInformation(
            "Installed cloudflared source={Source} path={BinaryPath} version={Version} asset={AssetName}",
            source,
            path,
            target.Version,
            target.AssetName);
    }

    private async Task WriteInstallMarkerAsync(
        string path,
        CloudflaredBinaryTarget target)
    {
        var markerPath = GetInstallMarkerPath(path);
        // The hash is taken after installation, so BinarySha256 describes the file as the
        // installer left it. PackageSha256 keeps the manifest's asset hash.
        var binarySha256 = await _hashService.ComputeSha256Async(path).ConfigureAwait(false);
        var marker = new CloudflaredBinaryInstallMarker(
            target.Version,
            target.AssetName,
            target.Sha256,
            binarySha256);
        // File.Create truncates any existing marker, so a reinstall replaces the previous
        // metadata.
        await using var markerStream = File.Create(markerPath);
        await JsonSerializer.SerializeAsync(markerStream, marker).ConfigureAwait(false);
    }

    /// <summary>
    /// For example, cloudflared.exe maps to cloudflared.exe.install.json.
    /// </summary>
    private static string GetInstallMarkerPath(string path) =>
        path + ".install.json";

    /// <summary>
    /// Requires exactly 64 hex digits in either case. "abc" fails on length, and a 64-character
    /// string containing "g" fails on content.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9'
            or >= 'a' and <= 'f'
            or >= 'A' and <= 'F');

    [ExcludeFromCodeCoverage]
    private static string GetDefaultStorageDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorneRa", "bin");

    /// <summary>
    /// The marker is written and read with default System.Text.Json options, so property names stay
    /// as declared and are matched case-sensitively when read back.
    /// </summary>
    private sealed record CloudflaredBinaryInstallMarker(
        string Version,
        string AssetName,
        string PackageSha256,
        string BinarySha256);
}
