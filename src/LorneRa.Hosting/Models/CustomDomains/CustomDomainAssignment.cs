/*
 * Holds one custom-domain assignment as init-only values set at construction: provider, key,
 * account, zone, hostname, tunnel and DNS record details. Every string defaults to empty rather
 * than null.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed class CustomDomainAssignment
{
    public string ProviderId { get; init; } = string.Empty;

    public string StableKey { get; init; } = string.Empty;

    public string AccountId { get; init; } = string.Empty;

    public string ZoneId { get; init; } = string.Empty;

    public string ZoneName { get; init; } = string.Empty;

    public string HostnameLabel { get; init; } = string.Empty;

    public string FullHostname { get; init; } = string.Empty;

    public string TunnelId { get; init; } = string.Empty;

    public string TunnelName { get; init; } = string.Empty;

    public string DnsRecordId { get; init; } = string.Empty;

    public string DnsRecordType { get; init; } = string.Empty;

    public string DnsRecordTarget { get; init; } = string.Empty;

    /// <summary>
    /// Left unset, this stays default(DateTimeOffset), not the current time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
