/*
 * Adapts the Cloudflare services to the generic custom-domain provider contract and keeps no state
 * of its own beyond the four injected services. Only TryStartExistingAsync combines two of them.
 * It looks up a saved session for the request in the session store and, when there is one, passes
 * that session's assignment to the provisioning service to start again. Every other member
 * forwards its arguments to one service and returns that service's task unchanged, so results,
 * exceptions and cancellation all come from those services.
 */
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

/// <summary>
/// The Cloudflare custom-domain provider: the token goes through the account service, hostnames
/// through the availability service, and publishing, reuse and stopping through the
/// provisioning service.
/// </summary>
public sealed class CloudflareCustomDomainProvider : ICustomDomainProvider
{
    private readonly ICloudflareAccountService _accountService;
    private readonly ICloudflareHostnameAvailabilityService _hostnameAvailabilityService;
    private readonly ICloudflareCustomDomainProvisioningService _provisioningService;
    private readonly ICustomDomainSessionStore _sessionStore;

    public CloudflareCustomDomainProvider(
        ICloudflareAccountService accountService,
        ICloudflareHostnameAvailabilityService hostnameAvailabilityService,
        ICloudflareCustomDomainProvisioningService provisioningService,
        ICustomDomainSessionStore sessionStore)
    {
        _accountService = accountService;
        _hostnameAvailabilityService = hostnameAvailabilityService;
        _provisioningService = provisioningService;
        _sessionStore = sessionStore;
    }

    /// <summary>
    /// Passed as the provider id to the session store, so only sessions whose assignment carries
    /// this id can be reused here.
    /// </summary>
    public string Id => CustomDomainProviderIds.Cloudflare;

    public string DisplayName => "Cloudflare";

    public async Task<CustomDomainPublishResult?> TryStartExistingAsync(
        CustomDomainPublishRequest request,
        CancellationToken cancellationToken = default)
    {
        var entry = await _sessionStore.GetReusableAsync(Id, request, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            // Null tells the caller that no saved session exists for this provider and the
            // request's stable key.
            return null;
        }

        // The saved assignment is reused as it is, so no zone or hostname is chosen again;
        // progress is null, so this path reports no steps.
        return await _provisioningService
            .StartExistingAsync(request, entry.Assignment, progress: null, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<bool> HasSavedCredentialAsync(CancellationToken cancellationToken = default)
    {
        return _accountService.HasStoredTokenAsync(cancellationToken);
    }

    public Task<CustomDomainCredentialValidationResult> SaveCredentialAsync(
        string credential,
        CancellationToken cancellationToken = default)
    {
        return _accountService.ValidateAndStoreTokenAsync(credential, cancellationToken);
    }

    public async Task<IReadOnlyList<CustomDomainZone>> GetZonesAsync(CancellationToken cancellationToken = default)
    {
        var zones = await _accountService.GetAvailableZonesAsync(cancellationToken).ConfigureAwait(false);
        // ToArray builds the list once, so callers do not re-run the projection each time they
        // enumerate it.
        return zones
            .Select(zone => new CustomDomainZone(zone.Id, zone.Name, zone.AccountId, zone.AccountName))
            .ToArray();
    }

    public Task<CustomDomainHostnameCheckResult> CheckHostnameAsync(
        CustomDomainZone zone,
        string hostnameLabel,
        CancellationToken cancellationToken = default)
    {
        // Only the zone's Id and Name are passed; AccountId and AccountName play no part in the
        // check.
        return _hostnameAvailabilityService.CheckAvailabilityAsync(zone.Id, zone.Name, hostnameLabel, cancellationToken);
    }

    public Task<CustomDomainPublishResult> PublishAsync(
        CustomDomainPublishSelection selection,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return _provisioningService.ProvisionAsync(selection, progress, cancellationToken);
    }

    /// <summary>
    /// Keyed by port alone, like StopAsync below, not by the publish request.
    /// </summary>
    public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection)
    {
        return _provisioningService.UpdatePasswordProtectionAsync(port, passwordProtection);
    }

    public Task StopAsync(int port)
    {
        return _provisioningService.StopAsync(port);
    }
}
