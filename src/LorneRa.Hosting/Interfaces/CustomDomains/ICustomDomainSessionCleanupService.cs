/*
 * Declares a single cleanup call for custom-domain sessions that accepts a cancellation token.
 */
namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICustomDomainSessionCleanupService
{
    Task CleanupAllAsync(CancellationToken cancellationToken = default);
}
