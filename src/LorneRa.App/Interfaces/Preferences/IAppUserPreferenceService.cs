/*
 * Reads and writes user preferences. The publish mode, password and link lifetime getters are
 * synchronous, while InitializeAsync is async, so callers should await initialization before
 * reading them. Browser choice, tray placement, edge offset and snake best score are read
 * asynchronously. Every write is async and accepts a cancellation token.
 */
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Interfaces.Preferences;

public interface IAppUserPreferenceService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    AppPublishMode GetPreferredPublishMode();
    int GetPreferredPasswordMaxFailedAttempts();
    int GetPreferredPasswordSessionMinutes();
    /// <summary>
    /// Link lifetime is split into a preset plus separate minute, hour and day amounts, matching
    /// the four values that SetPreferredLinkLifetimeAsync takes.
    /// </summary>
    LinkLifetimePresetKind GetPreferredLinkLifetimePreset();
    int GetPreferredLinkLifetimeMinutes();
    int GetPreferredLinkLifetimeHours();
    int GetPreferredLinkLifetimeDays();

    Task<BrowserPreference> GetPreferredBrowserAsync(
        CancellationToken cancellationToken = default);

    Task SetPreferredBrowserAsync(
        BrowserPreference browser,
        CancellationToken cancellationToken = default);

    Task<TrayWindowPlacement> GetTrayWindowPlacementAsync(
        CancellationToken cancellationToken = default);

    Task SetTrayWindowPlacementAsync(
        TrayWindowPlacement placement,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the same edgeOffsetDip value that the tray placement strategy and the window position
    /// service take.
    /// </summary>
    Task<double> GetTrayWindowEdgeOffsetDipAsync(
        CancellationToken cancellationToken = default);

    Task SetTrayWindowEdgeOffsetDipAsync(
        double edgeOffsetDip,
        CancellationToken cancellationToken = default);

    Task<int> GetSnakeBestScoreAsync(
        CancellationToken cancellationToken = default);

    Task RecordSnakeBestScoreAsync(
        int score,
        CancellationToken cancellationToken = default);

    Task SetPreferredPublishModeAsync(
        AppPublishMode mode,
        CancellationToken cancellationToken = default);

    Task SetPreferredPasswordMaxFailedAttemptsAsync(
        int maxFailedAttempts,
        CancellationToken cancellationToken = default);

    Task SetPreferredPasswordSessionMinutesAsync(
        int minutes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the preset and all three amounts in one call, so a single save stores the whole
    /// lifetime choice.
    /// </summary>
    Task SetPreferredLinkLifetimeAsync(
        LinkLifetimePresetKind preset,
        int minutes,
        int hours,
        int days,
        CancellationToken cancellationToken = default);
}
