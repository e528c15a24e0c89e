/*
 * Declares the account-level handling of a Cloudflare API token: checking for, reading and
 * clearing a stored token, validating a new one before storing it, and listing the zones available
 * to it.
 */
using System.Collections.Generic;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICloudflareAccountService
{
    Task<bool> HasStoredTokenAsync(CancellationToken cancellationToken = default);
    Task<string?> GetStoredTokenAsync(CancellationToken cancellationToken = default);
    Task ClearStoredTokenAsync(CancellationToken cancellationToken = default);
    Task<CustomDomainCredentialValidationResult> ValidateAndStoreTokenAsync(
        string token,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudflareZoneSummary>> GetAvailableZonesAsync(CancellationToken cancellationToken = default);
}
