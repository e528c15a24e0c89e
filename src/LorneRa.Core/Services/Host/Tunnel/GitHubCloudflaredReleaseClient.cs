/*
 * Fetches the release JSON from the URL given to the constructor, else the environment variable,
 * else the default GitHub API URL, and looks for the asset whose name equals the pinned target's
 * asset name. A found asset yields a copy of the pinned target with the release tag as version,
 * the asset's download URL and its lowercase SHA-256; every other property stays as pinned.
 * Failures from the network, the status code, JSON parsing or a missing field are logged as
 * warnings and give null.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Reads cloudflared's latest GitHub release and returns its asset with the pinned asset name,
/// using the SHA-256 GitHub publishes in the asset's digest ("sha256:&lt;hex&gt;"). The release API
/// URL comes from LORNERA_CLOUDFLARED_RELEASES_URL when set.
/// </summary>
public sealed class GitHubCloudflaredReleaseClient : ICloudflaredReleaseClient
{
    internal const string ReleasesUrlVariable = "LORNERA_CLOUDFLARED_RELEASES_URL";
    internal const string DefaultReleasesUrl = "https://api.github.com/repos/cloudflare/cloudflared/releases/latest";
    private const string DigestPrefix = "sha256:";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null unless the internal constructor was given a URL; when it holds one, the environment
    /// variable is not read.
    /// </summary>
    private readonly string? _releasesUrl;
    private readonly ILogger<GitHubCloudflaredReleaseClient> _logger;

    public GitHubCloudflaredReleaseClient(
        HttpClient httpClient,
        ILogger<GitHubCloudflaredReleaseClient>? logger = null)
        : this(httpClient, null, logger)
    {
    }

    /// <summary>
    /// A given releasesUrl is used instead of the environment setting.
    /// </summary>
    internal GitHubCloudflaredReleaseClient(
        HttpClient httpClient,
        string? releasesUrl,
        ILogger<GitHubCloudflaredReleaseClient>? logger = null)
    {
        _httpClient = httpClient;
        _releasesUrl = releasesUrl;
        _logger = logger ?? NullLogger<GitHubCloudflaredReleaseClient>.Instance;
    }

    public async Task<CloudflaredBinaryTarget?> TryGetLatestTargetAsync(CloudflaredBinaryTarget pinnedTarget)
    {
        // Read on every call, so a changed environment variable takes effect on the next lookup;
        // an empty or whitespace value falls back to the default.
        var releasesUrl = _releasesUrl ?? Environment.GetEnvironmentVariable(ReleasesUrlVariable);
        if (string.IsNullOrWhiteSpace(releasesUrl))
        {
            releasesUrl = DefaultReleasesUrl;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, releasesUrl);
            // GitHub's API refuses requests without a user agent.
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("LorneRa", "1.0"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws here and lands in the catch below, which turns it into
            // null.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            return FindTarget(document.RootElement, pinnedTarget);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Latest cloudflared release could not be read asset={AssetName}", pinnedTarget.AssetName);
            return null;
        }
    }

    private CloudflaredBinaryTarget? FindTarget(JsonElement release, CloudflaredBinaryTarget pinnedTarget)
    {
        var version = GetString(release, "tag_name");
        if (string.IsNullOrWhiteSpace(version)
            || !release.TryGetProperty("assets", out var assets)
            || assets.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning("Latest cloudflared release has no version or assets");
            return null;
        }

        foreach (var asset in assets.EnumerateArray())
        {
            // Only the first asset with this exact, case-sensitive name is considered; if it lacks
            // a URL or digest, later assets are not searched.
            if (!string.Equals(GetString(asset, "name"), pinnedTarget.AssetName, StringComparison.Ordinal))
            {
                continue;
            }

            var downloadUrl = GetString(asset, "browser_download_url");
            var digest = GetString(asset, "digest");
            if (string.IsNullOrWhiteSpace(downloadUrl)
                || digest is null
                || !digest.StartsWith(DigestPrefix, StringComparison.OrdinalIgnoreCase)
                || !IsSha256(digest[DigestPrefix.Length..]))
            {
                _logger.LogWarning("Latest cloudflared asset has no download URL or SHA256 digest asset={AssetName} version={Version}", pinnedTarget.AssetName, version);
                return null;
            }

            return pinnedTarget with
            {
                Version = version,
                DownloadUrl = downloadUrl,
                Sha256 = digest[DigestPrefix.Length..].ToLowerInvariant()
            };
        }

        _logger.LogWarning("Latest cloudflared release lacks asset={AssetName} version={Version}", pinnedTarget.AssetName, version);
        return null;
    }

    /// <summary>
    /// Gives null instead of throwing when the element is not an object, the property is absent, or
    /// its value is not a JSON string, such as a number or null.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);
}
