/*
 * Holds the custom-domain provider id string and the enums for credential validation failures and
 * hostname check states.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Hosting.Models.CustomDomains;

public static class CustomDomainProviderIds
{
    public const string Cloudflare = "cloudflare";
}

public enum CustomDomainCredentialValidationFailureReason
{
    /// <summary>
    /// As the first member, None is the enum's default value.
    /// </summary>
    None,
    CloudflareRejected,
    SecureStorageUnavailable,
}

public enum CustomDomainHostnameCheckStatus
{
    Empty,
    Checking,
    Available,
    ManagedByLorneRa,
    ExternallyManaged,
    Invalid,
    Error
}
