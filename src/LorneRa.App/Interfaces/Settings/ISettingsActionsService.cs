/*
 * Settings page actions: open the settings folder, clear logs, and check for or delete the stored
 * API token and the Cloudflare executable. Every action is async and can be cancelled.
 */
namespace LorneRa.App.Interfaces.Settings;

public interface ISettingsActionsService
{
    Task OpenSettingsFolderAsync(CancellationToken cancellationToken = default);

    Task ClearLogsAsync(CancellationToken cancellationToken = default);

    Task<bool> HasApiTokenAsync(CancellationToken cancellationToken = default);

    Task DeleteApiTokenAsync(CancellationToken cancellationToken = default);

    Task<bool> HasCloudflareExecutableAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This check is separate from HasCloudflareExecutableAsync, so an executable can exist and
    /// still not be deletable.
    /// </summary>
    Task<bool> CanDeleteCloudflareExecutableAsync(
        CancellationToken cancellationToken = default);

    Task DeleteCloudflareExecutableAsync(
        CancellationToken cancellationToken = default);
}
