/*
 * Decides whether a subdomain label under a DNS zone is free to use. Blank zone arguments throw.
 * The label is then normalized and joined to the zone, and local checks return Empty or Invalid
 * before any stored token or DNS lookup is touched. After that, the DNS records for the full
 * hostname decide the rest: none means Available, any record carrying a LorneRa marker means
 * ManagedByLorneRa, and otherwise ExternallyManaged. Each result returned carries the normalized
 * label and the full hostname alongside the status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

/// <summary>
/// Classifies a subdomain label under a zone as Empty, Invalid, Error, Available,
/// ManagedByLorneRa or ExternallyManaged.
/// </summary>
public sealed class CloudflareHostnameAvailabilityService : ICloudflareHostnameAvailabilityService
{
    private readonly ICloudflareAccountService _accountService;
    private readonly ICloudflareApiClient _apiClient;

    public CloudflareHostnameAvailabilityService(
        ICloudflareAccountService accountService,
        ICloudflareApiClient apiClient)
    {
        _accountService = accountService;
        _apiClient = apiClient;
    }

    public async Task<CustomDomainHostnameCheckResult> CheckAvailabilityAsync(
        string zoneId,
        string zoneName,
        string hostnameLabel,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(zoneId))
        {
            throw new ArgumentException("Zone id must not be empty.", nameof(zoneId));
        }

        if (string.IsNullOrWhiteSpace(zoneName))
        {
            throw new ArgumentException("Zone name must not be empty.", nameof(zoneName));
        }

        var normalizedLabel = CloudflareHostnameHelper.NormalizeLabel(hostnameLabel);
        // This is built before the checks so that Empty and Invalid results also carry a hostname.
        // For a blank label it is just the zone, so zone "Example.com." gives "example.com".
        var fullHostname = CloudflareHostnameHelper.BuildFullHostname(zoneName, normalizedLabel);

        if (string.IsNullOrWhiteSpace(normalizedLabel))
        {
            return new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.Empty,
                normalizedLabel,
                fullHostname,
                null);
        }

        // Normalization can leave labels that this rejects, such as "a..b", "-api", or non-ASCII
        // letters kept by char.IsLetterOrDigit.
        if (!CloudflareHostnameHelper.IsLabelSyntaxValid(normalizedLabel))
        {
            return new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.Invalid,
                normalizedLabel,
                fullHostname,
                "Use letters, numbers, hyphens, or dots.");
        }

        var token = await _accountService.GetStoredTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.Error,
                normalizedLabel,
                fullHostname,
                "Cloudflare token is required.");
        }

        // Errors from the lookup are not caught here and reach the caller.
        var records = await _apiClient.GetDnsRecordsAsync(token, zoneId, fullHostname, cancellationToken).ConfigureAwait(false);
        if (records.Count == 0)
        {
            return new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.Available,
                normalizedLabel,
                fullHostname,
                "Hostname available.");
        }

        // One marked record is enough for the whole hostname to count as managed, even if other
        // records lack the marker.
        return records.Any(CloudflareManagedRecordHelper.IsManagedByLorneRa)
            ? new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.ManagedByLorneRa,
                normalizedLabel,
                fullHostname,
                "This hostname is already managed by LorneRa.")
            : new CustomDomainHostnameCheckResult(
                CustomDomainHostnameCheckStatus.ExternallyManaged,
                normalizedLabel,
                fullHostname,
                "This hostname is already in use.");
    }
}
