/*
 * Carries the outcome of a public link check: a success flag, an optional failure reason, a
 * user-facing message, technical details, and the DNS and HTTP results gathered. Two factory
 * methods build it. Verified leaves the failure reason and comparison DNS result null, while
 * Unverified requires a reason.
 */
namespace LorneRa.Core.Models.Tunnel;

public sealed record PublicLinkVerificationResult
{
    public bool IsVerified { get; init; }

    public PublicLinkVerificationFailureReason? FailureReason { get; init; }

    public string UserMessage { get; init; } = string.Empty;

    public string TechnicalDetails { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to NotChecked rather than null, so a result built without setting it still holds a
    /// value.
    /// </summary>
    public PublicLinkDnsResult SystemDnsResult { get; init; } = PublicLinkDnsResult.NotChecked;

    public PublicLinkDnsResult? ComparisonDnsResult { get; init; }

    public PublicLinkHttpResult? HttpResult { get; init; }

    public static PublicLinkVerificationResult Verified(
        string technicalDetails,
        PublicLinkDnsResult systemDnsResult,
        PublicLinkHttpResult httpResult)
    {
        // On success the user message is left empty.
        return new PublicLinkVerificationResult
        {
            IsVerified = true,
            UserMessage = string.Empty,
            TechnicalDetails = technicalDetails,
            SystemDnsResult = systemDnsResult,
            HttpResult = httpResult
        };
    }

    /// <summary>
    /// The comparison DNS and HTTP results may be omitted, leaving them null.
    /// </summary>
    public static PublicLinkVerificationResult Unverified(
        PublicLinkVerificationFailureReason failureReason,
        string userMessage,
        string technicalDetails,
        PublicLinkDnsResult systemDnsResult,
        PublicLinkDnsResult? comparisonDnsResult = null,
        PublicLinkHttpResult? httpResult = null)
    {
        return new PublicLinkVerificationResult
        {
            IsVerified = false,
            FailureReason = failureReason,
            UserMessage = userMessage,
            TechnicalDetails = technicalDetails,
            SystemDnsResult = systemDnsResult,
            ComparisonDnsResult = comparisonDnsResult,
            HttpResult = httpResult
        };
    }
}
