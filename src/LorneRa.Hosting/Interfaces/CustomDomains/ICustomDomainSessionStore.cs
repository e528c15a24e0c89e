/*
 * Persists custom-domain sessions by provider id. A request is saved together with its assignment,
 * and a reusable entry can be looked up for a new request. Entries can also be listed, removed one
 * at a time, or cleared for a provider.
 */
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICustomDomainSessionStore
{
    Task<CustomDomainSessionEntry?> GetReusableAsync(
        string providerId,
        CustomDomainPublishRequest request,
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        CustomDomainPublishRequest request,
        CustomDomainAssignment assignment,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomDomainSessionEntry>> GetAllAsync(
        string providerId,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(CustomDomainSessionEntry entry, CancellationToken cancellationToken = default);
    Task ClearAsync(string providerId, CancellationToken cancellationToken = default);
}
