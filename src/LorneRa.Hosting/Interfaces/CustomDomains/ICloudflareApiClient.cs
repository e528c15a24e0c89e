/*
 * Declares the Cloudflare API operations the hosting code uses, each taking the API token as its
 * first argument. Tunnel operations are scoped by account id and DNS operations by zone id. A
 * tunnel can be created, given ingress from a hostname to a local service URL, asked for its run
 * token, and deleted, while DNS records can be listed, created and deleted under a zone.
 */
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICloudflareApiClient
{
    Task<CloudflareTokenValidationResult> ValidateApiTokenAsync(string token, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudflareZoneSummary>> GetZonesAsync(string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the full hostname rather than a bare label, so callers join label and zone name before
    /// calling.
    /// </summary>
    Task<IReadOnlyList<CloudflareDnsRecordSummary>> GetDnsRecordsAsync(
        string token,
        string zoneId,
        string fullHostname,
        CancellationToken cancellationToken = default);
    Task<CloudflareCreatedTunnel> CreateTunnelAsync(string token, string accountId, string tunnelName, CancellationToken cancellationToken = default);
    Task DeleteTunnelAsync(string token, string accountId, string tunnelId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the tunnel's own run token, which is separate from the API token passed first.
    /// </summary>
    Task<string> GetTunnelTokenAsync(string token, string accountId, string tunnelId, CancellationToken cancellationToken = default);
    Task ConfigureTunnelIngressAsync(
        string token,
        string accountId,
        string tunnelId,
        string hostname,
        string serviceUrl,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Also takes the full hostname; the comment and tags are written onto the record, and proxied
    /// sets whether Cloudflare proxies traffic for it.
    /// </summary>
    Task<CloudflareCreatedDnsRecord> CreateDnsRecordAsync(
        string token,
        string zoneId,
        string fullHostname,
        string content,
        string comment,
        IReadOnlyList<string> tags,
        bool proxied,
        CancellationToken cancellationToken = default);
    Task DeleteDnsRecordAsync(string token, string zoneId, string dnsRecordId, CancellationToken cancellationToken = default);
}
