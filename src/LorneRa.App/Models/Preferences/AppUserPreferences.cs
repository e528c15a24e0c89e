using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.Preferences;

/// <summary>
/// The user's remembered choices, loaded and saved whole. A new instance holds the defaults.
/// </summary>
public sealed class AppUserPreferences
{
    /// <summary>
    /// The corner used until the user picks one, and whenever the stored one cannot be read: the
    /// placement strategies' own default (top right under Linux's top panels, else bottom right).
    /// </summary>
    public static TrayWindowPlacement DefaultTrayWindowPlacement =>
        OperatingSystem.IsLinux() ? TrayWindowPlacement.TopRight : TrayWindowPlacement.BottomRight;

    public AppPublishMode PublishMode { get; set; } = AppPublishMode.RandomUrl;

    public int PasswordMaxFailedAttempts { get; set; } = TunnelPasswordAttemptLimits.DefaultMaxFailedAttempts;

    public int PasswordSessionMinutes { get; set; } = (int)TunnelPasswordSessionLimits.DefaultDuration.TotalMinutes;

    public LinkLifetimePresetKind LinkLifetimePreset { get; set; } = LinkLifetimePresetKind.FifteenMinutes;

    public int LinkLifetimeMinutes { get; set; } = 15;

    public int LinkLifetimeHours { get; set; }

    public int LinkLifetimeDays { get; set; }

    public BrowserPreference PreferredBrowser { get; set; } = BrowserPreference.Firefox;

    public TrayWindowPlacement TrayWindowPlacement { get; set; } = DefaultTrayWindowPlacement;

    public double TrayWindowEdgeOffsetDip { get; set; } = 24d;

    public int SnakeBestScore { get; set; }
}
