/*
 * Holds session entries in a list guarded by one lock. Every method finishes synchronously,
 * returns a completed task and ignores its cancellation token. SaveAsync removes any matching
 * entry before adding the new one, so at most one entry exists per provider id and stable key, and
 * GetReusableAsync's first match is the only match. Provider ids compare case-insensitively and
 * stable keys compare ordinally.
 */
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Keeps the custom-domain sessions of this run in memory, one per provider and app (stable key).
/// Nothing outlives the process, because every session's remote resources are removed on quit.
/// </summary>
public sealed class InMemoryCustomDomainSessionStore : ICustomDomainSessionStore
{
    /// <summary>
    /// Every read and write of _entries happens inside lock (_sync), because List is not
    /// thread-safe.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<CustomDomainSessionEntry> _entries = [];

    public Task<CustomDomainSessionEntry?> GetReusableAsync(
        string providerId,
        CustomDomainPublishRequest request,
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // FirstOrDefault yields null when nothing matches, which callers treat as "nothing to
            // reuse".
            return Task.FromResult(_entries.FirstOrDefault(entry => Matches(entry, providerId, request.StableKey)));
        }
    }

    /// <summary>
    /// Replaces the entry saved earlier for the same provider and app.
    /// </summary>
    public Task SaveAsync(
        CustomDomainPublishRequest request,
        CustomDomainAssignment assignment,
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // The match uses the new entry's own provider id and key, so any earlier entry that
            // would shadow it is gone before Add.
            _entries.RemoveAll(entry => Matches(entry, assignment.ProviderId, request.StableKey));
            _entries.Add(new CustomDomainSessionEntry(request, assignment));
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CustomDomainSessionEntry>> GetAllAsync(
        string providerId,
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // ToArray copies the matches inside the lock, so the caller gets a snapshot that later
            // saves or removals do not change.
            return Task.FromResult<IReadOnlyList<CustomDomainSessionEntry>>(
                _entries.Where(entry => IsProvider(entry, providerId)).ToArray());
        }
    }

    public Task RemoveAsync(CustomDomainSessionEntry entry, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // An entry that is no longer in the list is ignored; Remove just returns false.
            _entries.Remove(entry);
        }

        return Task.CompletedTask;
    }

    public Task ClearAsync(string providerId, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _entries.RemoveAll(entry => IsProvider(entry, providerId));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// For example, "Cloudflare" and "cloudflare" are the same provider, but stable keys "App" and
    /// "app" are different apps.
    /// </summary>
    private static bool Matches(CustomDomainSessionEntry entry, string providerId, string stableKey) =>
        IsProvider(entry, providerId) &&
        string.Equals(entry.Request.StableKey, stableKey, StringComparison.Ordinal);

    private static bool IsProvider(CustomDomainSessionEntry entry, string providerId) =>
        string.Equals(entry.Assignment.ProviderId, providerId, StringComparison.OrdinalIgnoreCase);
}
