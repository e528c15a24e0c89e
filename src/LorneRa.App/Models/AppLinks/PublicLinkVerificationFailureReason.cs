/*
 * Enumerates the reasons a public link check can report failure.
 */
namespace LorneRa.App.Models.AppLinks;

public enum PublicLinkVerificationFailureReason
{
    SystemDnsFailed,
    ComparisonDnsWorksButSystemDnsFails,
    DnsFailed,
    HttpTimeout,
    HttpFailed,
    UnexpectedError
}
