/*
 * Immutable records for a publish outcome (provider id, port, public URL, assignment), a
 * Cloudflare zone with its account, and a credential validation result.
 */
using LorneRa.Core.Models;

namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CustomDomainPublishResult(
    string ProviderId,
    int Port,
    string PublicUrl,
    CustomDomainAssignment Assignment);

public sealed record CloudflareZoneSummary(
    string Id,
    string Name,
    string AccountId,
    string AccountName);

/// <summary>
/// FailureReason defaults to None, so a result built from IsValid alone carries no failure reason.
/// </summary>
public sealed record CustomDomainCredentialValidationResult(
    bool IsValid,
    string? ErrorMessage = null,
    CustomDomainCredentialValidationFailureReason FailureReason = CustomDomainCredentialValidationFailureReason.None);
