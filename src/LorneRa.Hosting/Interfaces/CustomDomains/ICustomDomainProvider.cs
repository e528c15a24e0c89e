/*
 * Declares a provider-neutral contract for publishing a local port on a custom domain. It covers
 * saving a credential, listing zones, checking a hostname label within a zone, and publishing a
 * selection. A publish is then managed by port through stopping it or updating its password
 * protection. Id and DisplayName identify the provider.
 */
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Hosting.Interfaces.CustomDomains;

public interface ICustomDomainProvider
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>
    /// The nullable result lets an implementation report that no existing publish was started for
    /// this request.
    /// </summary>
    Task<CustomDomainPublishResult?> TryStartExistingAsync(
        CustomDomainPublishRequest request,
        CancellationToken cancellationToken = default);

    Task<bool> HasSavedCredentialAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the credential as a plain string and returns a validation result rather than a bare
    /// bool.
    /// </summary>
    Task<CustomDomainCredentialValidationResult> SaveCredentialAsync(
        string credential,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomDomainZone>> GetZonesAsync(CancellationToken cancellationToken = default);

    Task<CustomDomainHostnameCheckResult> CheckHostnameAsync(
        CustomDomainZone zone,
        string hostnameLabel,
        CancellationToken cancellationToken = default);

    Task<CustomDomainPublishResult> PublishAsync(
        CustomDomainPublishSelection selection,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection);
    Task StopAsync(int port);
}
