using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Preferences;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Services.Preferences;

/// <summary>
/// Holds the preferences in memory, loaded once from the store, and saves the whole set after each
/// change. The synchronous getters give the defaults until InitializeAsync has run; the async
/// members load first themselves. A stored value the app could not use falls back to its default.
/// </summary>
public sealed class AppUserPreferenceService : IAppUserPreferenceService
{
    private readonly IAppUserPreferenceStore _store;
    /// <summary>
    /// One permit. Every async member holds it across load and save, so two updates never
    /// interleave and an older save cannot land after a newer one. It is not reentrant, so nothing
    /// run under it may wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private AppUserPreferences _preferences = new();
    private bool _isLoaded;

    public AppUserPreferenceService(IAppUserPreferenceStore store)
    {
        _store = store;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// No lock here. These see whichever instance _preferences holds at that moment: the defaults
    /// or the loaded, normalized set.
    /// </summary>
    public AppPublishMode GetPreferredPublishMode() => _preferences.PublishMode;

    public int GetPreferredPasswordMaxFailedAttempts() => _preferences.PasswordMaxFailedAttempts;

    public int GetPreferredPasswordSessionMinutes() => _preferences.PasswordSessionMinutes;

    public LinkLifetimePresetKind GetPreferredLinkLifetimePreset() => _preferences.LinkLifetimePreset;

    public int GetPreferredLinkLifetimeMinutes() => _preferences.LinkLifetimeMinutes;

    public int GetPreferredLinkLifetimeHours() => _preferences.LinkLifetimeHours;

    public int GetPreferredLinkLifetimeDays() => _preferences.LinkLifetimeDays;

    public Task<BrowserPreference> GetPreferredBrowserAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(preferences => preferences.PreferredBrowser, cancellationToken);

    public Task SetPreferredBrowserAsync(BrowserPreference browser, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.PreferredBrowser = browser, cancellationToken);

    public Task<TrayWindowPlacement> GetTrayWindowPlacementAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(preferences => preferences.TrayWindowPlacement, cancellationToken);

    public Task SetTrayWindowPlacementAsync(TrayWindowPlacement placement, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.TrayWindowPlacement = placement, cancellationToken);

    public Task<double> GetTrayWindowEdgeOffsetDipAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(preferences => preferences.TrayWindowEdgeOffsetDip, cancellationToken);

    public Task SetTrayWindowEdgeOffsetDipAsync(double edgeOffsetDip, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.TrayWindowEdgeOffsetDip = edgeOffsetDip, cancellationToken);

    public Task<int> GetSnakeBestScoreAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(preferences => preferences.SnakeBestScore, cancellationToken);

    /// <summary>
    /// Only a score above the stored best is kept; a lower one leaves the file untouched.
    /// </summary>
    public async Task RecordSnakeBestScoreAsync(int score, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // An equal score also returns, so matching the best never rewrites the file.
            if (score <= _preferences.SnakeBestScore)
            {
                return;
            }

            _preferences.SnakeBestScore = score;
            await _store.SaveAsync(_preferences, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task SetPreferredPublishModeAsync(AppPublishMode mode, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.PublishMode = mode, cancellationToken);

    public Task SetPreferredPasswordMaxFailedAttemptsAsync(int maxFailedAttempts, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.PasswordMaxFailedAttempts = maxFailedAttempts, cancellationToken);

    public Task SetPreferredPasswordSessionMinutesAsync(int minutes, CancellationToken cancellationToken = default) =>
        UpdateAsync(preferences => preferences.PasswordSessionMinutes = minutes, cancellationToken);

    /// <summary>
    /// All four parts go in one update and one save, so the preset and its amounts never get out of
    /// step in the file.
    /// </summary>
    public Task SetPreferredLinkLifetimeAsync(
        LinkLifetimePresetKind preset,
        int minutes,
        int hours,
        int days,
        CancellationToken cancellationToken = default) =>
        UpdateAsync(
            preferences =>
            {
                preferences.LinkLifetimePreset = preset;
                preferences.LinkLifetimeMinutes = minutes;
                preferences.LinkLifetimeHours = hours;
                preferences.LinkLifetimeDays = days;
            },
            cancellationToken);

    private async Task<T> ReadAsync<T>(Func<AppUserPreferences, T> read, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return read(_preferences);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The change stays in memory even when the save fails, so the choice still holds for this run.
    /// </summary>
    private async Task UpdateAsync(Action<AppUserPreferences> update, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            update(_preferences);
            // The whole set is written each time, so the file always holds every field, not just
            // the changed one.
            await _store.SaveAsync(_preferences, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Must be called with _lock held.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_isLoaded)
        {
            return;
        }

        // A load that throws or is cancelled leaves _isLoaded false, so the next call tries again.
        var loaded = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Normalized before it is published, so no caller ever sees a stored value the app would
        // reject.
        Normalize(loaded);
        _preferences = loaded;
        _isLoaded = true;
    }

    /// <summary>
    /// Puts back the default of every value the app would reject: an unknown enum value, failed
    /// attempts or a session length outside the password limits. The lifetime parts and the edge
    /// offset need nothing here: LinkLifetimeSettings.Create and the window position code clamp them.
    /// </summary>
    private static void Normalize(AppUserPreferences preferences)
    {
        // A fresh instance supplies the defaults, so they are defined only in the model.
        var defaults = new AppUserPreferences();
        // Enum.IsDefined rejects numbers the enum has no named member for.
        if (!Enum.IsDefined(preferences.PublishMode))
        {
            preferences.PublishMode = defaults.PublishMode;
        }

        if (!Enum.IsDefined(preferences.LinkLifetimePreset))
        {
            preferences.LinkLifetimePreset = defaults.LinkLifetimePreset;
        }

        if (!Enum.IsDefined(preferences.PreferredBrowser))
        {
            preferences.PreferredBrowser = defaults.PreferredBrowser;
        }

        if (!Enum.IsDefined(preferences.TrayWindowPlacement))
        {
            preferences.TrayWindowPlacement = defaults.TrayWindowPlacement;
        }

        if (!TunnelPasswordAttemptLimits.IsValidMaxFailedAttempts(preferences.PasswordMaxFailedAttempts))
        {
            preferences.PasswordMaxFailedAttempts = defaults.PasswordMaxFailedAttempts;
        }

        // The stored whole minutes are converted to a TimeSpan only for the check; the value stays
        // in minutes.
        if (!TunnelPasswordSessionLimits.IsValidSessionDuration(TimeSpan.FromMinutes(preferences.PasswordSessionMinutes)))
        {
            preferences.PasswordSessionMinutes = defaults.PasswordSessionMinutes;
        }
    }
}
