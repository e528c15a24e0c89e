using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.App.Interfaces.AppLinks;

/// <summary>
/// Publishes one app at a time on a random or custom link and keeps each live link by the app's
/// stable key. Every member is called on the UI thread, and LinkChanged is raised there.
/// </summary>
public interface IAppLinkService
{
    /// <summary>
    /// Carries the stable key of an app whose link changed without its row asking: the link's
    /// lifetime ran out and it was stopped, or this device's readiness check moved on.
    /// </summary>
    event Action<string>? LinkChanged;

    /// <summary>
    /// Null when the app has no live link.
    /// </summary>
    AppLinkState? GetLink(string stableKey);

    AppPublishSessionSettings GetSettings(string stableKey);

    /// <summary>
    /// True once the link is live. A failure is shown to the user (an info sheet or an error toast)
    /// and gives false, as does a custom URL flow closed without publishing.
    /// </summary>
    Task<bool> StartAsync(LocalApp app, AppPublishMode mode);

    /// <summary>
    /// Does nothing for an app without a live link; a failure is shown as an error toast.
    /// </summary>
    Task StopAsync(LocalApp app);

    /// <summary>
    /// For an app whose row went away: stops its link if it still has one and drops its publish
    /// settings.
    /// </summary>
    void Forget(LocalApp app);

    /// <summary>
    /// Asks for the app's password settings and applies them to its live link, if any.
    /// </summary>
    Task EditPasswordProtectionAsync(LocalApp app);

    /// <summary>
    /// Asks for the app's link lifetime; on a live link the new lifetime counts from now.
    /// </summary>
    Task EditLinkLifetimeAsync(LocalApp app);

    /// <summary>
    /// True when the text reached the clipboard; a failure is shown as an error toast.
    /// </summary>
    Task<bool> CopyLinkAsync(string publicUrl);

    Task OpenAsync(string url);

    void ShowQrCode(LocalApp app, string publicUrl);

    void ShowLinkInfo(string publicUrl);
}
