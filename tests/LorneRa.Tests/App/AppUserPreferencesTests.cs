/*
 * Checks that user preferences written through the JSON store are read back by a fresh service,
 * and that bad stored values fall back to defaults. One service writes, a second over the same
 * store reads after InitializeAsync, and the file is then overwritten by hand, first with
 * out-of-range fields and then with text that is not JSON.
 */
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Preferences;
using LorneRa.App.Services.Preferences;
using LorneRa.Core.Interfaces.Storage;

namespace LorneRa.Tests.App;

public sealed class AppUserPreferencesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("lornera-prefs-").FullName;

    [Fact]
    public async Task ChoicesSurviveARestartAndUnusableStoredValuesFallBackToTheirDefaults()
    {
        var store = new JsonAppUserPreferenceStore(new FixedAppData(_directory));
        var first = new AppUserPreferenceService(store);
        await first.SetPreferredPublishModeAsync(AppPublishMode.CustomUrl);
        await first.SetPreferredLinkLifetimeAsync(LinkLifetimePresetKind.Custom, 5, 2, 1);
        await first.RecordSnakeBestScoreAsync(12);
        // The lower score follows 12, and 12 is asserted later, so the best score is kept rather
        // than the latest.
        await first.RecordSnakeBestScoreAsync(7);

        var restarted = new AppUserPreferenceService(store);
        await restarted.InitializeAsync();
        Assert.Equal(AppPublishMode.CustomUrl, restarted.GetPreferredPublishMode());
        Assert.Equal(
            (LinkLifetimePresetKind.Custom, 5, 2, 1),
            (restarted.GetPreferredLinkLifetimePreset(), restarted.GetPreferredLinkLifetimeMinutes(), restarted.GetPreferredLinkLifetimeHours(), restarted.GetPreferredLinkLifetimeDays()));
        Assert.Equal(12, await restarted.GetSnakeBestScoreAsync());

        // A hand-edited file: values the password dialog or the window would reject.
        var path = Path.Combine(_directory, "preferences.json");
        // PublishMode 1 reads back as CustomUrl, while 99 attempts, 7 minutes and placement 9 fall
        // back to 3, 30 and the default placement.
        await File.WriteAllTextAsync(path, """{"PublishMode":1,"PasswordMaxFailedAttempts":99,"PasswordSessionMinutes":7,"TrayWindowPlacement":9}""");
        var edited = new AppUserPreferenceService(store);
        await edited.InitializeAsync();
        Assert.Equal(AppPublishMode.CustomUrl, edited.GetPreferredPublishMode());
        Assert.Equal((3, 30), (edited.GetPreferredPasswordMaxFailedAttempts(), edited.GetPreferredPasswordSessionMinutes()));
        Assert.Equal(AppUserPreferences.DefaultTrayWindowPlacement, await edited.GetTrayWindowPlacementAsync());

        await File.WriteAllTextAsync(path, "{ not json");
        var unreadable = new AppUserPreferenceService(store);
        // Read without InitializeAsync; the unreadable file gives the defaults instead of
        // throwing.
        Assert.Equal(BrowserPreference.Firefox, await unreadable.GetPreferredBrowserAsync());
        Assert.Equal(AppPublishMode.RandomUrl, unreadable.GetPreferredPublishMode());
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Points the store at the test directory rather than the real app data folder.
    /// </summary>
    private sealed class FixedAppData(string directory) : IAppDataPathProvider
    {
        public string GetAppDataDirectory() => directory;
    }
}
