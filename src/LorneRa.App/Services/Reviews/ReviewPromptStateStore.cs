/*
 * Persists ReviewPromptState synchronously. Load reads the whole file as text and deserializes it
 * with default options, and Save writes compact JSON to a .tmp file before moving it over
 * review-prompt.json. Both resolve the same path through GetPath.
 */
using System.Text.Json;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Models.Reviews;
using LorneRa.Core.Interfaces.Storage;

namespace LorneRa.App.Services.Reviews;

/// <summary>
/// Keeps the review prompt state as JSON in review-prompt.json in the app-data folder. A missing
/// or unreadable file reads as a fresh state.
/// </summary>
public sealed class ReviewPromptStateStore : IReviewPromptStateStore
{
    private const string FileName = "review-prompt.json";

    private readonly IAppDataPathProvider _appDataPathProvider;

    public ReviewPromptStateStore(IAppDataPathProvider appDataPathProvider)
    {
        _appDataPathProvider = appDataPathProvider;
    }

    public ReviewPromptState Load()
    {
        var path = GetPath();
        if (!File.Exists(path))
        {
            return new ReviewPromptState();
        }

        try
        {
            // A file holding the JSON literal null also yields a fresh state.
            return JsonSerializer.Deserialize<ReviewPromptState>(File.ReadAllText(path)) ?? new ReviewPromptState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are absorbed here; Save lets its own I/O errors
            // reach the caller.
            return new ReviewPromptState();
        }
    }

    public void Save(ReviewPromptState state)
    {
        var path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state));
        // With overwrite set, the move replaces the existing file in one step.
        File.Move(temporaryPath, path, overwrite: true);
    }

    private string GetPath() => Path.Combine(_appDataPathProvider.GetAppDataDirectory(), FileName);
}
