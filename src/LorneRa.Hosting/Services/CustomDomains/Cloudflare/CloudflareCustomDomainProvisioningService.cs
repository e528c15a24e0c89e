/*
 * Publishes a local port under a custom hostname through Cloudflare. ProvisionAsync creates a
 * tunnel, points its ingress at the local proxy origin, replaces this app's marked DNS records
 * with one aimed at the tunnel, starts the local managed tunnel with the tunnel token, and then
 * saves the assignment to the session store. StartExistingAsync repeats the routing, DNS and start
 * steps for a saved assignment without creating a tunnel. CleanupAllAsync removes the remote
 * record and tunnel for every saved "cloudflare" session, then clears the store and stops every
 * local tunnel. Each of these entry points reads the stored token first.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare
{
    public sealed class CloudflareCustomDomainProvisioningService : ICloudflareCustomDomainProvisioningService, ICustomDomainSessionCleanupService
    {
        private readonly ICloudflareAccountService _accountService;
        private readonly ICloudflareApiClient _apiClient;
        private readonly ICustomDomainSessionStore _sessionStore;
        private readonly IManagedTunnelService _managedTunnelService;

        public CloudflareCustomDomainProvisioningService(
            ICloudflareAccountService accountService,
            ICloudflareApiClient apiClient,
            ICustomDomainSessionStore sessionStore,
            IManagedTunnelService managedTunnelService)
        {
            _accountService = accountService;
            _apiClient = apiClient;
            _sessionStore = sessionStore;
            _managedTunnelService = managedTunnelService;
        }

        /// <summary>
        /// The tunnel, dnsRecord and tunnelStarted locals record which resources exist so far, and
        /// the catch block undoes only those. Cleanup calls pass CancellationToken.None so that a
        /// cancelled publish still removes what it created.
        /// </summary>
        public async Task<CustomDomainPublishResult> ProvisionAsync(CustomDomainPublishSelection selection, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        {
            // The token is read outside the try block. When no token is stored, the method throws
            // before any resource exists, and nothing needs cleaning up.
            var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);
            CloudflareCreatedTunnel? tunnel = null;
            CloudflareCreatedDnsRecord? dnsRecord = null;
            var tunnelStarted = false;

            try
            {
                var tunnelName = BuildTunnelName(selection);
                progress?.Report("Creating Cloudflare tunnel...");
                tunnel = await _apiClient.CreateTunnelAsync(token, selection.Zone.AccountId, tunnelName, cancellationToken).ConfigureAwait(false);

                progress?.Report("Configuring tunnel route...");
                var proxyOrigin = await _managedTunnelService.EnsureProxyOriginAsync().ConfigureAwait(false);
                await _apiClient.ConfigureTunnelIngressAsync(token, selection.Zone.AccountId, tunnel.Id, selection.FullHostname, proxyOrigin, cancellationToken).ConfigureAwait(false);

                progress?.Report("Creating DNS record...");
                // Only records that the marker helper recognises are deleted, so leftovers from
                // earlier publishes of this hostname are removed first, while unmarked records set
                // up by hand are left alone.
                await DeleteManagedDnsRecordsAsync(token, selection.Zone.Id, selection.FullHostname, cancellationToken).ConfigureAwait(false);
                // The target comes from the tunnel id, so id "abc" gives "abc.cfargotunnel.com".
                // The marker comment and tags embed the stable key and the tunnel id, which lets
                // later DeleteManagedDnsRecordsAsync calls recognise the record.
                dnsRecord = await _apiClient.CreateDnsRecordAsync(
                    token,
                    selection.Zone.Id,
                    selection.FullHostname,
                    $"{tunnel.Id}.cfargotunnel.com",
                    CloudflareManagedRecordHelper.BuildMarkerComment(selection.Request.StableKey, tunnel.Id),
                    CloudflareManagedRecordHelper.BuildMarkerTags(selection.Request.StableKey, tunnel.Id),
                    true,
                    cancellationToken).ConfigureAwait(false);

                progress?.Report("Starting secure tunnel...");
                var tunnelToken = await _apiClient.GetTunnelTokenAsync(token, selection.Zone.AccountId, tunnel.Id, cancellationToken).ConfigureAwait(false);
                var assignment = CreateAssignment(selection, tunnel, dnsRecord);

                var result = await StartManagedTunnelAsync(selection.Request, assignment, tunnelToken).ConfigureAwait(false);
                // This flag is set only after StartManagedTunnelAsync returns. If the start itself
                // throws, the catch block skips DeactivateAsync.
                tunnelStarted = true;
                // The session is saved only after the tunnel starts. A save failure still lands in
                // the catch block, which deactivates the local tunnel and deletes the record and
                // tunnel.
                await _sessionStore.SaveAsync(selection.Request, assignment, cancellationToken).ConfigureAwait(false);
                return result;
            }
            catch
            {
                // Undoing runs in the reverse order of creation: the local tunnel, then the DNS
                // record, then the remote tunnel. TryCleanupAsync swallows each failure, so the
                // bare throw below rethrows the original exception.
                if (tunnelStarted)
                {
                    await TryCleanupAsync(() => _managedTunnelService.DeactivateAsync(selection.Request.Port)).ConfigureAwait(false);
                }

                if (dnsRecord != null)
                {
                    await TryCleanupAsync(() => _apiClient.DeleteDnsRecordAsync(token, selection.Zone.Id, dnsRecord.Id, CancellationToken.None)).ConfigureAwait(false);
                }

                if (tunnel != null)
                {
                    await TryCleanupAsync(() => _apiClient.DeleteTunnelAsync(token, selection.Zone.AccountId, tunnel.Id, CancellationToken.None)).ConfigureAwait(false);
                }

                throw;
            }
        }

        /// <summary>
        /// No tunnel is created here; the tunnel id and account come from the saved assignment.
        /// There is no catch block, so a failure partway through propagates without undoing the
        /// steps that already ran.
        /// </summary>
        public async Task<CustomDomainPublishResult> StartExistingAsync(
            CustomDomainPublishRequest request,
            CustomDomainAssignment assignment,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);

            progress?.Report("Reusing Cloudflare tunnel...");
            var proxyOrigin = await _managedTunnelService.EnsureProxyOriginAsync().ConfigureAwait(false);
            // The ingress is rewritten with whatever origin EnsureProxyOriginAsync returns on this
            // call, rather than with any origin stored in the assignment.
            await _apiClient.ConfigureTunnelIngressAsync(token, assignment.AccountId, assignment.TunnelId, assignment.FullHostname, proxyOrigin, cancellationToken).ConfigureAwait(false);

            progress?.Report("Refreshing DNS record...");
            await DeleteManagedDnsRecordsAsync(token, assignment.ZoneId, assignment.FullHostname, cancellationToken).ConfigureAwait(false);
            var recreatedDns = await _apiClient.CreateDnsRecordAsync(
                token,
                assignment.ZoneId,
                assignment.FullHostname,
                $"{assignment.TunnelId}.cfargotunnel.com",
                CloudflareManagedRecordHelper.BuildMarkerComment(request.StableKey, assignment.TunnelId),
                CloudflareManagedRecordHelper.BuildMarkerTags(request.StableKey, assignment.TunnelId),
                true,
                cancellationToken).ConfigureAwait(false);

            // Only the DNS fields change to the new record's values. The tunnel identity and the
            // original CreatedAtUtc carry over.
            assignment = CreateUpdatedAssignment(assignment, recreatedDns);
            var tunnelToken = await _apiClient.GetTunnelTokenAsync(token, assignment.AccountId, assignment.TunnelId, cancellationToken).ConfigureAwait(false);

            progress?.Report("Starting secure tunnel...");
            var result = await StartManagedTunnelAsync(request, assignment, tunnelToken).ConfigureAwait(false);
            // The save happens after the tunnel starts. It overwrites the session with the
            // assignment that holds the new DNS record id.
            await _sessionStore.SaveAsync(request, assignment, cancellationToken).ConfigureAwait(false);
            return result;
        }

        public Task StopAsync(int port)
        {
            return _managedTunnelService.DeactivateAsync(port);
        }

        public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection? passwordProtection)
        {
            // A null protection is passed on as TunnelPasswordProtection.Disabled, so a null
            // argument turns protection off.
            return _managedTunnelService.UpdatePasswordProtectionAsync(port, passwordProtection ?? TunnelPasswordProtection.Disabled);
        }

        /// <summary>
        /// The finally block clears the "cloudflare" sessions and stops all local tunnels even when
        /// reading sessions or the token throws. Without a stored token, the remote records and
        /// tunnels are left in place, but the sessions are still cleared.
        /// </summary>
        public async Task CleanupAllAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var sessions = await _sessionStore.GetAllAsync("cloudflare", cancellationToken).ConfigureAwait(false);
                if (sessions.Count > 0)
                {
                    var token = await _accountService.GetStoredTokenAsync(cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        foreach (var session in sessions)
                        {
                            var assignment = session.Assignment;
                            // Records are found by marker lookup on the hostname instead of by the
                            // stored DnsRecordId, so every marked record for that hostname goes.
                            // Each deletion is best-effort and never stops the loop.
                            await TryCleanupAsync(() => DeleteManagedDnsRecordsAsync(token, assignment.ZoneId, assignment.FullHostname, CancellationToken.None)).ConfigureAwait(false);
                            await TryCleanupAsync(() => _apiClient.DeleteTunnelAsync(token, assignment.AccountId, assignment.TunnelId, CancellationToken.None)).ConfigureAwait(false);
                        }
                    }
                }
            }
            finally
            {
                // CancellationToken.None lets the store be cleared even after the caller's token
                // has been cancelled.
                await _sessionStore.ClearAsync("cloudflare", CancellationToken.None).ConfigureAwait(false);
                await _managedTunnelService.StopAllAsync().ConfigureAwait(false);
            }
        }

        private async Task<CustomDomainPublishResult> StartManagedTunnelAsync(CustomDomainPublishRequest request, CustomDomainAssignment assignment, string tunnelToken)
        {
            var publicUrl = $"https://{assignment.FullHostname}";
            var tunnelRequest = new ManagedTunnelRequest
            {
                Port = request.Port,
                OriginUrl = request.OriginUrl,
                PublicUrl = publicUrl,
                TunnelToken = tunnelToken,
                AllowInvalidOriginCertificate = request.AllowInvalidOriginCertificate,
                Fingerprint = request.Fingerprint,
                PasswordProtection = request.PasswordProtection
            };

            var tunnelResult = await _managedTunnelService.StartAsync(tunnelRequest).ConfigureAwait(false);
            return new CustomDomainPublishResult("cloudflare", tunnelResult.Port, tunnelResult.PublicUrl, assignment);
        }

        private async Task<string> RequireTokenAsync(CancellationToken cancellationToken)
        {
            var token = await _accountService.GetStoredTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("A valid Cloudflare token is required.");
            }

            // The null-forgiving operator is sound here because IsNullOrWhiteSpace has already
            // ruled out null.
            return token!;
        }

        /// <summary>
        /// The records are fetched with one lookup by hostname and deleted one at a time. The first
        /// failed delete stops the loop and propagates, so later matching records stay.
        /// </summary>
        private async Task DeleteManagedDnsRecordsAsync(string token, string zoneId, string fullHostname, CancellationToken cancellationToken)
        {
            var records = await _apiClient.GetDnsRecordsAsync(token, zoneId, fullHostname, cancellationToken).ConfigureAwait(false);
            foreach (var record in records)
            {
                if (CloudflareManagedRecordHelper.IsManagedByLorneRa(record))
                {
                    await _apiClient.DeleteDnsRecordAsync(token, zoneId, record.Id, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private static CustomDomainAssignment CreateAssignment(CustomDomainPublishSelection selection, CloudflareCreatedTunnel tunnel, CloudflareCreatedDnsRecord dnsRecord)
        {
            return new CustomDomainAssignment
            {
                ProviderId = "cloudflare",
                StableKey = selection.Request.StableKey,
                AccountId = selection.Zone.AccountId,
                ZoneId = selection.Zone.Id,
                ZoneName = selection.Zone.Name,
                HostnameLabel = selection.HostnameLabel,
                FullHostname = selection.FullHostname,
                TunnelId = tunnel.Id,
                TunnelName = tunnel.Name,
                DnsRecordId = dnsRecord.Id,
                DnsRecordType = dnsRecord.Type,
                DnsRecordTarget = dnsRecord.Content,
                CreatedAtUtc = DateTimeOffset.UtcNow
            };
        }

        private static CustomDomainAssignment CreateUpdatedAssignment(CustomDomainAssignment assignment, CloudflareCreatedDnsRecord dnsRecord)
        {
            return new CustomDomainAssignment
            {
                ProviderId = assignment.ProviderId,
                StableKey = assignment.StableKey,
                AccountId = assignment.AccountId,
                ZoneId = assignment.ZoneId,
                ZoneName = assignment.ZoneName,
                HostnameLabel = assignment.HostnameLabel,
                FullHostname = assignment.FullHostname,
                TunnelId = assignment.TunnelId,
                TunnelName = assignment.TunnelName,
                DnsRecordId = dnsRecord.Id,
                DnsRecordType = dnsRecord.Type,
                DnsRecordTarget = dnsRecord.Content,
                CreatedAtUtc = assignment.CreatedAtUtc
            };
        }

        /// <summary>
        /// Name format "lornera-&lt;app up to 24 chars&gt;-&lt;8 hex of
        /// SHA-256(StableKey)&gt;-&lt;6 hex random&gt;". The hash part stays the same for a given
        /// key, and the random part lets repeated publishes of the same key get distinct names.
        /// </summary>
        private static string BuildTunnelName(CustomDomainPublishSelection selection)
        {
            // For example, FullHostname "My.App.example.com" becomes "my-app-example-com". AppName
            // is used only when the hostname normalises to nothing, as "..." does: it turns into
            // "---", which trims to empty.
            var appSegment = BuildTunnelNameSegment(selection.FullHostname);
            if (string.IsNullOrWhiteSpace(appSegment))
            {
                appSegment = BuildTunnelNameSegment(selection.Request.AppName);
            }

            if (string.IsNullOrWhiteSpace(appSegment))
            {
                appSegment = "app";
            }

            // Convert.ToHexString produces uppercase hex, so the result is lowercased. The first 8
            // characters are the first 4 bytes of the hash.
            var stableSuffix = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(selection.Request.StableKey)))
                .ToLowerInvariant()[..8];
            // The "N" format gives 32 hex digits with no dashes, and the first 6 are taken.
            var uniqueSuffix = Guid.NewGuid().ToString("N")[..6];
            // Truncation happens after the dashes were trimmed, so a 24-character slice can still
            // end in '-'.
            var trimmedApp = appSegment[..Math.Min(24, appSegment.Length)];

            return $"lornera-{trimmedApp}-{stableSuffix}-{uniqueSuffix}";
        }

        private static string BuildTunnelNameSegment(string value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those pass
            // through unchanged. Every other character, including '.', becomes '-'.
            var normalized = new string(value.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-').ToArray());
            return normalized.Trim('-');
        }

        /// <summary>
        /// Every exception is swallowed, including OperationCanceledException, so one failed
        /// cleanup step never blocks the next step or hides the caller's original error.
        /// </summary>
        private static async Task TryCleanupAsync(Func<Task> cleanup)
        {
            try
            {
                await cleanup().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }
    }
}
