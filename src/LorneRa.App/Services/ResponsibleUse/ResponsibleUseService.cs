using System.Text.Json;
using LorneRa.App.Interfaces.ResponsibleUse;
using LorneRa.App.Models.ResponsibleUse;
using LorneRa.Core.Interfaces.Storage;

namespace LorneRa.App.Services.ResponsibleUse;

/// <summary>
/// Keeps the accepted terms version in responsible-use.json in the app-data folder. It reads its
/// own file because it runs before the user preferences are loaded. Acceptance is required until
/// the stored version reaches ResponsibleUseTerms.CurrentVersion; a missing or unreadable file
/// counts as not accepted.
/// </summary>
public sealed class ResponsibleUseService : IResponsibleUseService
{
    private const string FileName = "responsible-use.json";

    private readonly IAppDataPathProvider _appDataPathProvider;
    private int? _acceptedVersion;

    public ResponsibleUseService(IAppDataPathProvider appDataPathProvider)
    {
        _appDataPathProvider = appDataPathProvider;
    }

    public async Task<bool> IsAcceptanceRequiredAsync(CancellationToken cancellationToken = default)
    {
        _acceptedVersion ??= await LoadAcceptedVersionAsync(cancellationToken).ConfigureAwait(false);
        return _acceptedVersion < ResponsibleUseTerms.CurrentVersion;
    }

    public async Task AcceptAsync(CancellationToken cancellationToken = default)
    {
        var path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        var json = JsonSerializer.Serialize(new ResponsibleUseAcceptance(ResponsibleUseTerms.CurrentVersion));
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, overwrite: true);
        // Only a saved acceptance counts; a failed write leaves acceptance required.
        _acceptedVersion = ResponsibleUseTerms.CurrentVersion;
    }

    private async Task<int> LoadAcceptedVersionAsync(CancellationToken cancellationToken)
    {
        var path = GetPath();
        if (!File.Exists(path))
        {
            return 0;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var acceptance = await JsonSerializer
                .DeserializeAsync<ResponsibleUseAcceptance>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return acceptance?.AcceptedVersion ?? 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return 0;
        }
    }

    private string GetPath() => Path.Combine(_appDataPathProvider.GetAppDataDirectory(), FileName);

    private sealed record ResponsibleUseAcceptance(int AcceptedVersion);
}
