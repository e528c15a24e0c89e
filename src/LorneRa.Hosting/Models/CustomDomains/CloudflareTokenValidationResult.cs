/*
 * Immutable result of checking a token: whether it is active, two permission flags, optional
 * account and zone details, and an optional error message.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CloudflareTokenValidationResult(
    bool IsTokenActive,
    bool HasDnsEdit,
    bool HasCloudflaredEdit,
    string? AccountId,
    string? AccountName,
    string? ZoneId,
    string? ZoneName,
    string? ErrorMessage = null)
{
    /// <summary>
    /// True only when the token is active and both permissions are held; account, zone and error
    /// fields play no part.
    /// </summary>
    public bool IsValid => IsTokenActive && HasDnsEdit && HasCloudflaredEdit;

    /// <summary>
    /// Tunnel label comes before DNS; the list is empty when both permissions are held, even for an
    /// inactive token.
    /// </summary>
    public IReadOnlyList<string> GetMissingPermissionLabels()
    {
        var missing = new List<string>();

        if (!HasCloudflaredEdit)
        {
            missing.Add("Cloudflare Tunnel Write");
        }

        if (!HasDnsEdit)
        {
            missing.Add("DNS Write");
        }

        return missing;
    }
}
