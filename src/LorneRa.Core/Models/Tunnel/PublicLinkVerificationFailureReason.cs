/*
 * Why verifying a public link failed, covering DNS lookups, HTTP requests and unexpected errors.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum PublicLinkVerificationFailureReason
{
    SystemDnsFailed,
    ComparisonDnsWorksButSystemDnsFails,
    DnsFailed,
    HttpTimeout,
    HttpFailed,
    UnexpectedError
}
