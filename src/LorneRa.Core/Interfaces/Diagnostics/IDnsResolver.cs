using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Interfaces.Diagnostics;

/// <summary>
/// Looks up the addresses of a host name. Failures come back as an unsuccessful result, not as
/// exceptions; only the caller's cancellation throws.
/// </summary>
public interface IDnsResolver
{
    Task<DnsLookupResult> ResolveAsync(
        string hostName,
        CancellationToken cancellationToken = default);
}
