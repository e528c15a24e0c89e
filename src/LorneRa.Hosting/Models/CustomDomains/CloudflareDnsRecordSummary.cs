/*
 * Immutable DNS record summary whose Comment may be null and whose Tags list is read-only.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CloudflareDnsRecordSummary(
    string Id,
    string Type,
    string Name,
    string Content,
    string? Comment,
    IReadOnlyList<string> Tags);
