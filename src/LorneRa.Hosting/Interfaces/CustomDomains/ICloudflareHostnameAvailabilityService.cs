/*
 * Checks a bare hostname label within a zone, given the zone's id and name, and returns its
 * status.
 */
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICloudflareHostnameAvailabilityService
{
    Task<CustomDomainHostnameCheckResult> CheckAvailabilityAsync(
        string zoneId,
        string zoneName,
        string hostnameLabel,
        CancellationToken cancellationToken = default);
}
