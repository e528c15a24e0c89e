/*
 * Loads and saves the whole preferences object at once, asynchronously and with cancellation.
 */
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Interfaces.Preferences;

public interface IAppUserPreferenceStore
{
    Task<AppUserPreferences> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(
        AppUserPreferences preferences,
        CancellationToken cancellationToken = default);
}
