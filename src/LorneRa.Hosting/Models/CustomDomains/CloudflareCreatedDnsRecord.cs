/*
 * Immutable value holding the id, type, name and content of a created DNS record.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CloudflareCreatedDnsRecord(
    string Id,
    string Type,
    string Name,
    string Content);
