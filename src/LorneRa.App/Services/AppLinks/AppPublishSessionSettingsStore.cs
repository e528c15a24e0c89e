using System.Collections.Concurrent;
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Keeps each app's publish settings in memory only, for this run: they hold the plain runtime
/// password, which must never reach the disk. An app without saved settings gets Empty.
/// </summary>
public sealed class AppPublishSessionSettingsStore : IAppPublishSessionSettingsStore
{
    private readonly ConcurrentDictionary<string, AppPublishSessionSettings> _settings = new(StringComparer.Ordinal);

    public AppPublishSessionSettings Get(string stableKey)
    {
        return _settings.TryGetValue(stableKey, out var settings)
            ? settings
            : AppPublishSessionSettings.Empty;
    }

    public void Save(string stableKey, AppPublishSessionSettings settings)
    {
        _settings[stableKey] = settings;
    }

    public void Clear(string stableKey)
    {
        _settings.TryRemove(stableKey, out _);
    }
}
