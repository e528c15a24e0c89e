/*
 * Reads and writes AppUserPreferences through the one path from GetPath, so a load sees what the
 * last save left. SaveAsync serializes to a sibling .tmp file and then moves it over
 * preferences.json. LoadAsync streams the file back and turns a missing file, a JSON null, or an
 * I/O, access or parse error into a new AppUserPreferences.
 */
using System.Text.Json;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.Preferences;
using LorneRa.Core.Interfaces.Storage;

namespace LorneRa.App.Services.Preferences;

/// <summary>
/// Keeps the preferences as one JSON object in preferences.json in the app-data folder, replaced
/// whole on each save. A missing or unreadable file loads as the defaults.
/// </summary>
public sealed class JsonAppUserPreferenceStore : IAppUserPreferenceStore
{
    private const string FileName = "preferences.json";

    /// <summary>
    /// WriteIndented only shapes the output, so compact files still load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly IAppDataPathProvider _appDataPathProvider;

    public JsonAppUserPreferenceStore(IAppDataPathProvider appDataPathProvider)
    {
        _appDataPathProvider = appDataPathProvider;
    }

    public async Task<AppUserPreferences> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = GetPath();
        if (!File.Exists(path))
        {
            return new AppUserPreferences();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<AppUserPreferences>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false)
                ?? new AppUserPreferences();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Cancellation and any other exception are not caught and still reach the caller.
            return new AppUserPreferences();
        }
    }

    public async Task SaveAsync(AppUserPreferences preferences, CancellationToken cancellationToken = default)
    {
        var path = GetPath();
        // Creates the app-data folder on the first save and does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(preferences, SerializerOptions), cancellationToken).ConfigureAwait(false);
        // The file is written in full before the move, so a failed write leaves the previous
        // preferences.json untouched.
        File.Move(temporaryPath, path, overwrite: true);
    }

    private string GetPath() => Path.Combine(_appDataPathProvider.GetAppDataDirectory(), FileName);
}
