using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Downloads a cloudflared asset to a temporary file beside the destination, checks its SHA-256,
/// unpacks it when it is a package, and only then moves the binary into place. A failed or refused
/// download leaves the destination as it was.
/// </summary>
public sealed class CloudflaredBinaryDownloader : ICloudflaredBinaryDownloader
{
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;
    private readonly ICloudflaredPackageExtractor _packageExtractor;
    private readonly IFileHashService _hashService;
    private readonly ILogger<CloudflaredBinaryDownloader> _logger;

    public CloudflaredBinaryDownloader(
        HttpClient httpClient,
        ICloudflaredPackageExtractor packageExtractor,
        IFileHashService hashService,
        ILogger<CloudflaredBinaryDownloader>? logger = null)
    {
        _httpClient = httpClient;
        _packageExtractor = packageExtractor;
        _hashService = hashService;
        _logger = logger ?? NullLogger<CloudflaredBinaryDownloader>.Instance;
    }

    public async Task DownloadAsync(
        CloudflaredBinaryTarget target,
        string destinationPath,
        IProgress<TunnelBinarySetupProgress>? progress)
    {
        var temporaryId = Guid.NewGuid().ToString("N");
        var downloadPath = $"{destinationPath}.{temporaryId}.download";
        var extractedPath = $"{destinationPath}.{temporaryId}.extracted";
        try
        {
            progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Connecting));
            await DownloadToFileAsync(target.DownloadUrl, downloadPath, progress).ConfigureAwait(false);

            progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Verifying));
            var actualSha256 = await _hashService.ComputeSha256Async(downloadPath).ConfigureAwait(false);
            if (!string.Equals(actualSha256, target.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Downloaded cloudflared failed SHA256 validation asset={AssetName} version={Version} expected={ExpectedSha256} actual={ActualSha256}",
                    target.AssetName,
                    target.Version,
                    target.Sha256,
                    actualSha256);
                throw new CloudflaredBinaryHashMismatchException(target.AssetName, target.Sha256, actualSha256);
            }

            var binaryPath = downloadPath;
            if (target.PackageKind == CloudflaredBinaryPackageKind.TarGzip)
            {
                progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Extracting));
                await _packageExtractor.ExtractAsync(downloadPath, target, extractedPath).ConfigureAwait(false);
                binaryPath = extractedPath;
            }

            File.Move(binaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            DeleteIfExists(downloadPath);
            DeleteIfExists(extractedPath);
        }
    }

    private async Task DownloadToFileAsync(
        string url,
        string path,
        IProgress<TunnelBinarySetupProgress>? progress)
    {
        using var response = await _httpClient
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Downloading, totalBytes > 0 ? 0 : null));

        await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        long receivedBytes = 0;
        var lastPercent = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            receivedBytes += read;
            // Progress is reported once per whole percent, not once per buffer.
            if (totalBytes > 0)
            {
                var percent = (int)Math.Min(100, receivedBytes * 100 / totalBytes.Value);
                if (percent > lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(new TunnelBinarySetupProgress(TunnelBinarySetupPhase.Downloading, percent));
                }
            }
        }
    }

    private void DeleteIfExists(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Temporary cloudflared download could not be deleted fileName={FileName}", Path.GetFileName(path));
        }
    }
}
