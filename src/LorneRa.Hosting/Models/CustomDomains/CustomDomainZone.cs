namespace LorneRa.Hosting.Models.CustomDomains;

/// <summary>
/// A zone the stored token can publish under, with the account that owns it. AccountName may be
/// blank when the provider does not report it.
/// </summary>
public sealed record CustomDomainZone(
    string Id,
    string Name,
    string AccountId,
    string AccountName);
