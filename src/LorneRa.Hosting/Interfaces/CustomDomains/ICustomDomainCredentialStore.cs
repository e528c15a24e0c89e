/*
 * Stores, reads and deletes one token for each provider id, and reading can yield null.
 */
namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICustomDomainCredentialStore
{
    Task<string?> GetTokenAsync(string providerId, CancellationToken cancellationToken = default);
    Task SaveTokenAsync(string providerId, string token, CancellationToken cancellationToken = default);
    Task DeleteTokenAsync(string providerId, CancellationToken cancellationToken = default);
}
