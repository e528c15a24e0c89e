/*
 * Immutable value pairing a created tunnel's id and name with its account id.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CloudflareCreatedTunnel(
    string Id,
    string Name,
    string AccountId);
