using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Settings;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Interfaces.Sharing;

namespace LorneRa.App.Services.Settings;

/// <summary>
/// The settings page actions: open the app-data folder, delete the support logs, forget the
/// Cloudflare API token, and delete the downloaded cloudflared while no link is active.
/// </summary>
public sealed class SettingsActionsService : ISettingsActionsService
{
    private const string LogFilePattern = "*.log";

    private readonly IFolderLauncher _folderLauncher;
    private readonly IAppDataPathProvider _appDataPathProvider;
    private readonly ISupportLogDirectoryProvider _logDirectoryProvider;
    private readonly ICloudflareAccountService _cloudflareAccountService;
    private readonly ITunnelBinaryManager _tunnelBinaryManager;
    private readonly ITunnelService _tunnelService;
    private readonly IManagedTunnelService _managedTunnelService;
    private readonly IPublicLinkSessionService _publicLinkSessionService;

    public SettingsActionsService(
        IFolderLauncher folderLauncher,
        IAppDataPathProvider appDataPathProvider,
        ISupportLogDirectoryProvider logDirectoryProvider,
        ICloudflareAccountService cloudflareAccountService,
        ITunnelBinaryManager tunnelBinaryManager,
        ITunnelService tunnelService,
        IManagedTunnelService managedTunnelService,
        IPublicLinkSessionService publicLinkSessionService)
    {
        _folderLauncher = folderLauncher;
        _appDataPathProvider = appDataPathProvider;
        _logDirectoryProvider = logDirectoryProvider;
        _cloudflareAccountService = cloudflareAccountService;
        _tunnelBinaryManager = tunnelBinaryManager;
        _tunnelService = tunnelService;
        _managedTunnelService = managedTunnelService;
        _publicLinkSessionService = publicLinkSessionService;
    }

    public Task OpenSettingsFolderAsync(CancellationToken cancellationToken = default)
    {
        return _folderLauncher.OpenFolderAsync(_appDataPathProvider.GetAppDataDirectory(), cancellationToken);
    }

    /// <summary>
    /// Deletes the *.log files in the support log folder; the logger starts a new file with its
    /// next entry.
    /// </summary>
    public Task ClearLogsAsync(CancellationToken cancellationToken = default)
    {
        var directory = _logDirectoryProvider.GetLogDirectory();
        if (!Directory.Exists(directory))
        {
            return Task.CompletedTask;
        }

        foreach (var file in Directory.EnumerateFiles(directory, LogFilePattern))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(file);
        }

        return Task.CompletedTask;
    }

    public Task<bool> HasApiTokenAsync(CancellationToken cancellationToken = default)
    {
        return _cloudflareAccountService.HasStoredTokenAsync(cancellationToken);
    }

    public Task DeleteApiTokenAsync(CancellationToken cancellationToken = default)
    {
        return _cloudflareAccountService.ClearStoredTokenAsync(cancellationToken);
    }

    public Task<bool> HasCloudflareExecutableAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(File.Exists(_tunnelBinaryManager.BinaryPath));
    }

    /// <summary>
    /// True only when the executable exists and no public link (quick or custom URL) is live; a
    /// stopped link whose process is kept for reuse does not count.
    /// </summary>
    public async Task<bool> CanDeleteCloudflareExecutableAsync(CancellationToken cancellationToken = default)
    {
        if (!await HasCloudflareExecutableAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        var activeTunnels = await _publicLinkSessionService.GetActiveTunnelsAsync().ConfigureAwait(false);
        return !activeTunnels.Any(tunnel => tunnel.IsShareActive);
    }

    /// <summary>
    /// Stops the tunnels kept for reuse and any cloudflared process left from this binary (for
    /// example by an earlier run), then deletes it; the next start downloads it again. Refused while
    /// a link is live.
    /// </summary>
    public async Task DeleteCloudflareExecutableAsync(CancellationToken cancellationToken = default)
    {
        var activeTunnels = await _publicLinkSessionService.GetActiveTunnelsAsync().ConfigureAwait(false);
        if (activeTunnels.Any(tunnel => tunnel.IsShareActive))
        {
            throw new InvalidOperationException("cloudflared cannot be deleted while a public link is active.");
        }

        var binaryPath = _tunnelBinaryManager.BinaryPath;
        if (!File.Exists(binaryPath))
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        await _managedTunnelService.StopAllAsync().ConfigureAwait(false);
        // Also stops leftover processes started from the binary.
        await _tunnelService.StopAllAsync().ConfigureAwait(false);
        File.Delete(binaryPath);
    }
}
