/*
 * Holds the status of a hostname label check and the full hostname; CanContinue is true only when
 * the status is Available.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CustomDomainHostnameCheckResult(
    CustomDomainHostnameCheckStatus Status,
    string HostnameLabel,
    string FullHostname,
    string? Message = null)
{
    public bool CanContinue => Status == CustomDomainHostnameCheckStatus.Available;
}
