/*
 * Records what one resolver returned for one host and how long it took, and formats that as a
 * single log line; Succeeded is derived from the address count rather than stored.
 */
using System.Net;

namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// One resolver's answer for one host. Succeeded means at least one address came back; otherwise
/// Error says why.
/// </summary>
public sealed record DnsLookupResult
{
    public required string HostName { get; init; }

    public required string ResolverName { get; init; }

    /// <summary>
    /// The empty default leaves Succeeded false on results built by Failed.
    /// </summary>
    public IReadOnlyList<IPAddress> Addresses { get; init; } = Array.Empty<IPAddress>();

    public bool Succeeded => Addresses.Count > 0;

    public string? Error { get; init; }

    public TimeSpan Elapsed { get; init; }

    public static DnsLookupResult Resolved(
        string hostName,
        string resolverName,
        IReadOnlyList<IPAddress> addresses,
        TimeSpan elapsed)
    {
        // Zero addresses become a failure with the text "No addresses returned.", so a result from
        // Resolved never has Succeeded false without an Error.
        return addresses.Count == 0
            ? Failed(hostName, resolverName, "No addresses returned.", elapsed)
            : new DnsLookupResult
            {
                HostName = hostName,
                ResolverName = resolverName,
                Addresses = addresses,
                Elapsed = elapsed
            };
    }

    public static DnsLookupResult Failed(
        string hostName,
        string resolverName,
        string error,
        TimeSpan elapsed)
    {
        return new DnsLookupResult
        {
            HostName = hostName,
            ResolverName = resolverName,
            Error = error,
            Elapsed = elapsed
        };
    }

    public override string ToString()
    {
        // Elapsed is rounded to whole milliseconds, so 12.6 ms prints as "13 ms"; a success lists
        // its addresses comma-separated, while a failure prints Error instead.
        return Succeeded
            ? $"{ResolverName}: {HostName} -> {string.Join(", ", Addresses)} ({Elapsed.TotalMilliseconds:0} ms)"
            : $"{ResolverName}: {HostName} failed: {Error} ({Elapsed.TotalMilliseconds:0} ms)";
    }
}
