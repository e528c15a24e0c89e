using System.Text.Json;
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Keeps the Cloudflare rate-limit state in a JSON file in the app data folder, so a cooldown
/// outlasts a restart. A missing or unreadable file reads as no limit seen.
/// </summary>
public sealed class JsonTunnelRateLimitStore : ITunnelRateLimitStore
{
    internal const string FileName = "tunnel-rate-limit.json";

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly IAppDataPathProvider _appDataPathProvider;
    private readonly ILogger<JsonTunnelRateLimitStore> _logger;

    public JsonTunnelRateLimitStore(
        IAppDataPathProvider appDataPathProvider,
        ILogger<JsonTunnelRateLimitStore>? logger = null)
    {
        _appDataPathProvider = appDataPathProvider;
        _logger = logger ?? NullLogger<JsonTunnelRateLimitStore>.Instance;
    }

    public async Task<TunnelRateLimitState> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        var path = GetPath();
        if (!File.Exists(path))
        {
            return new TunnelRateLimitState();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer
                    .DeserializeAsync<TunnelRateLimitState>(stream, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false)
                ?? new TunnelRateLimitState();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Tunnel rate-limit state could not be read; treating it as empty");
            return new TunnelRateLimitState();
        }
    }

    public async Task SaveAsync(
        TunnelRateLimitState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        var path = GetPath();
        // Written beside the file and moved over it, so a crash never leaves half a file.
        var temporaryPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, state, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A start must not hang on the file: the state then lasts only while the app runs.
            _logger.LogWarning(exception, "Tunnel rate-limit state could not be written");
        }
    }

    private string GetPath() => Path.Combine(_appDataPathProvider.GetAppDataDirectory(), FileName);
}
