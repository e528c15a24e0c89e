/*
 * Wraps the Cloudflare REST API for custom-domain setup: checking what an API token may do,
 * listing zones and DNS records, creating and deleting CNAME records, and creating, configuring,
 * reading tokens for and deleting tunnels. Public methods reject blank arguments, trim them, call
 * the injected transport, and turn most unsuccessful responses into CloudflareApiException
 * carrying the first error message the response holds. Token validation runs in a fixed order:
 * zones, then accounts built from those zones, then live probes that create and at once delete a
 * throwaway TXT record and tunnel. The probes reuse the public delete methods, which treat 404 as
 * already deleted, so cleanup may safely repeat.
 */
using System.Text.Json;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

/// <summary>
/// Holds no state besides the transport; each call builds its own request path and JSON body and
/// reads the typed result from the transport's response wrapper.
/// </summary>
public sealed class CloudflareApiClient : ICloudflareApiClient
{
    /// <summary>
    /// Tokens beginning with this prefix, compared case-insensitively, skip the user token verify
    /// call in ValidateApiTokenAsync and are judged by the permission probes alone.
    /// </summary>
    private const string AccountOwnedTokenPrefix = "cfat_";
    /// <summary>
    /// Content written into the temporary TXT record that ProbeDnsEditAsync creates and deletes
    /// again.
    /// </summary>
    private const string ValidationTxtValue = "lornera-validation";
    /// <summary>
    /// Every HTTP request goes through this transport; its response exposes Success, StatusCode,
    /// Result and GetFirstErrorMessage, which all methods here rely on.
    /// </summary>
    private readonly ICloudflareApiTransport _transport;

    internal CloudflareApiClient(ICloudflareApiTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// Reports whether the token is active and may both edit DNS and manage tunnels, and names the
    /// zone and account where that was proved; missing permissions come back as a result with a
    /// message, while unexpected API errors throw.
    /// </summary>
    public async Task<CloudflareTokenValidationResult> ValidateApiTokenAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        // The trimmed token is used for every later request, so stray whitespace around a pasted
        // token does not cause an authentication failure.
        var normalizedToken = token.Trim();
            
        // Stays true for account-owned tokens, which are never verified here; only the verify
        // response can set it to false.
        var verifiedAsActive = true;
        if (!IsAccountOwnedToken(normalizedToken))
        {
            var verifyResponse = await _transport.SendAsync<TokenVerifyResponse>(
                HttpMethod.Get,
                "user/tokens/verify",
                normalizedToken,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!verifyResponse.Success || verifyResponse.Result == null)
                throw new CloudflareApiException(
                    verifyResponse.GetFirstErrorMessage("Cloudflare token verification failed."),
                    (int)verifyResponse.StatusCode);
            // Any status other than "active", in any letter case, ends validation before zones are
            // loaded, with all permission flags false.
            verifiedAsActive = string.Equals(verifyResponse.Result.Status, "active", StringComparison.OrdinalIgnoreCase);
            if (!verifiedAsActive)
                return new CloudflareTokenValidationResult(
                    false,
                    false,
                    false,
                    null,
                    null,
                    null,
                    null,
                    "The Cloudflare API token is not active.");
        }
            
        // Auth failure yields an empty list here instead of an exception, so a token without zone
        // read access still reaches the account and tunnel checks.
        var zones = await LoadAccessibleZonesAsync(normalizedToken,
            returnEmptyOnAuthFailure: true,
            cancellationToken).ConfigureAwait(false);
        // Passing the zones lets accounts that own a visible zone be known even when the token
        // cannot list accounts.
        var accounts = await LoadAccessibleAccountsAsync(normalizedToken, zones, cancellationToken)
            .ConfigureAwait(false);
        var sawDnsEdit = false;
        CloudflareZone? successfulZone = null;
        // Zones are tried in list order and the loop stops at the first zone where the TXT record
        // could be created and deleted, so at most one zone is fully probed successfully.
        foreach (var zone in zones)
        {
            // A probe returns false only on 401 or 403; any other failure throws out of the whole
            // validation.
            if (!await ProbeDnsEditAsync(zone.Id, zone.Name, normalizedToken, cancellationToken)
                    .ConfigureAwait(false))
                continue;

            sawDnsEdit = true;
            successfulZone = zone;
            break;
        }

        var sawCloudflaredEdit = false;
        CloudflareAccountReference? successfulAccount = null;
        // Same first-success search over accounts for the tunnel permission; each probe creates
        // and deletes a real tunnel.
        foreach (var account in accounts)
        {
            if (!await ProbeCloudflaredEditAsync(account.Id, normalizedToken, cancellationToken)
                    .ConfigureAwait(false))
                continue;

            sawCloudflaredEdit = true;
            successfulAccount = account;
            break;
        }

        if (sawDnsEdit && sawCloudflaredEdit)
        {
            // Because accounts is seeded from the zones' own accounts, the successful zone's
            // account is present here, so it is reported ahead of the account where the tunnel
            // probe succeeded, even when the two differ.
            var preferredAccount = successfulZone?.Account is null
                ? null
                : accounts.FirstOrDefault(
                    account => string.Equals(account.Id, successfulZone.Account.Id, StringComparison.Ordinal));

            return new CloudflareTokenValidationResult(
                verifiedAsActive,
                true,
                true,
                preferredAccount?.Id ?? successfulAccount?.Id ?? successfulZone?.Account?.Id,
                preferredAccount?.Name ?? successfulAccount?.Name ?? successfulZone?.Account?.Name,
                successfulZone?.Id,
                successfulZone?.Name);
        }

        // The "no zone or account" message is chosen only when no zone was visible and no tunnel
        // probe succeeded; for example, zero zones but a successful tunnel probe gives the
        // missing-permissions message.
        var failureMessage = zones.Count == 0 && !sawCloudflaredEdit
            ? "No accessible Cloudflare zone or account was found for this token."
            : "The token is active, but required Cloudflare permissions are missing.";

        // On failure the account fields come only from the tunnel probe, so they are null whenever
        // that probe found no account, even if a zone succeeded.
        return new CloudflareTokenValidationResult(
            verifiedAsActive,
            sawDnsEdit,
            sawCloudflaredEdit,
            successfulAccount?.Id,
            successfulAccount?.Name,
            successfulZone?.Id,
            successfulZone?.Name,
            failureMessage);
    }

    /// <summary>
    /// Unlike validation, a 401 or 403 here throws CloudflareAuthException, and only zones with an
    /// id, a name and an account id survive, so zone.Account is non-null in the projection.
    /// </summary>
    public async Task<IReadOnlyList<CloudflareZoneSummary>> GetZonesAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));

        // Only the first page of up to 50 zones is requested; no further pages are fetched.
        var zones = await LoadAccessibleZonesAsync(token.Trim(), returnEmptyOnAuthFailure: false, cancellationToken)
            .ConfigureAwait(false);
        return zones
            .Select(zone => new CloudflareZoneSummary(zone.Id, zone.Name, zone.Account.Id, zone.Account.Name))
            .ToArray();
    }

    /// <summary>
    /// Returns records whose name matches the host exactly as Cloudflare filters it, or an empty
    /// list when the token is refused.
    /// </summary>
    public async Task<IReadOnlyList<CloudflareDnsRecordSummary>> GetDnsRecordsAsync(
        string token,
        string zoneId,
        string fullHostname,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(zoneId, nameof(zoneId));
        ValidateRequiredValue(fullHostname, nameof(fullHostname));

        var hostname = Uri.EscapeDataString(fullHostname.Trim().Trim('.').ToLowerInvariant());
        var response = await _transport.SendAsync<List<CloudflareDnsRecordReference>>(
            HttpMethod.Get,
            $"zones/{zoneId.Trim()}/dns_records?name={hostname}&per_page=50",
            token.Trim(),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // A refused token is treated as "no records" rather than an error, so callers cannot tell
        // the two apart from the result alone.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return Array.Empty<CloudflareDnsRecordSummary>();
        if (!response.Success || response.Result == null)
            throw new CloudflareApiException(
                response.GetFirstErrorMessage($"Failed to load Cloudflare DNS records for '{fullHostname}'."),
                (int)response.StatusCode);
        // Records missing an id, type or name are dropped, which is what makes the null-forgiving
        // operators below hold; blank tags are dropped and a missing tag list becomes an empty
        // array.
        return response.Result
            .Where(record =>
                !string.IsNullOrWhiteSpace(record.Id) &&
                !string.IsNullOrWhiteSpace(record.Type) &&
                !string.IsNullOrWhiteSpace(record.Name))
            .Select(record => new CloudflareDnsRecordSummary(
                record.Id!,
                record.Type!,
                record.Name!,
                record.Content,
                record.Comment,
                record.Tags?.Where(tag => !string.IsNullOrWhiteSpace(tag)).ToArray() ??
                Array.Empty<string>()))
            .ToArray();
    }

    /// <summary>
    /// Creates the tunnel with its configuration held by Cloudflare, which
    /// ConfigureTunnelIngressAsync later writes; the trimmed account id is echoed back in the
    /// result.
    /// </summary>
    public async Task<CloudflareCreatedTunnel> CreateTunnelAsync(
        string token,
        string accountId,
        string tunnelName,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(accountId, nameof(accountId));
        ValidateRequiredValue(tunnelName, nameof(tunnelName));

        var payload = JsonSerializer.Serialize(new
        {
            name = tunnelName.Trim(),
            config_src = "cloudflare"
        }, CloudflareJson.SerializerOptions);

        var response = await _transport.SendAsync<CloudflareTunnelReference>(
            HttpMethod.Post,
            $"accounts/{accountId.Trim()}/cfd_tunnel",
            token.Trim(),
            payload,
            cancellationToken).ConfigureAwait(false);

        // Success alone is not enough: a response without both an id and a name is also treated as
        // failure.
        if (!response.Success || string.IsNullOrWhiteSpace(response.Result?.Id) ||
            string.IsNullOrWhiteSpace(response.Result.Name))
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to create Cloudflare tunnel '{tunnelName}'."), (int)response.StatusCode);

        return new CloudflareCreatedTunnel(
            response.Result.Id,
            response.Result.Name,
            accountId.Trim());
    }

    /// <summary>
    /// A 404 returns quietly, so deleting a tunnel that is already gone is not an error; the probe
    /// cleanup depends on this.
    /// </summary>
    public async Task DeleteTunnelAsync(
        string token,
        string accountId,
        string tunnelId,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(accountId, nameof(accountId));
        ValidateRequiredValue(tunnelId, nameof(tunnelId));

        var response = await _transport.SendAsync<CloudflareTunnelReference>(
            HttpMethod.Delete,
            $"accounts/{accountId.Trim()}/cfd_tunnel/{tunnelId.Trim()}",
            token.Trim(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return;
        if (!response.Success)
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to delete Cloudflare tunnel '{tunnelId}'."), (int)response.StatusCode);
    }

    /// <summary>
    /// Returns the credential a connector needs to run this tunnel, whether the API sends it as a
    /// bare string or inside an object.
    /// </summary>
    public async Task<string> GetTunnelTokenAsync(
        string token,
        string accountId,
        string tunnelId,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(accountId, nameof(accountId));
        ValidateRequiredValue(tunnelId, nameof(tunnelId));

        var response = await _transport.SendAsync<JsonElement>(
            HttpMethod.Get,
            $"accounts/{accountId.Trim()}/cfd_tunnel/{tunnelId.Trim()}/token",
            token.Trim(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Read before the success check; on a failed call the result is normally not a string or
        // object, so this yields null and the check below throws.
        var tunnelToken = ExtractTunnelToken(response.Result);
        if (!response.Success || string.IsNullOrWhiteSpace(tunnelToken))
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to get Cloudflare tunnel token for '{tunnelId}'."), (int)response.StatusCode);

        return tunnelToken;
    }

    /// <summary>
    /// Sends the whole ingress list in one PUT, consisting of one rule for the given host and a
    /// final catch-all rule that answers 404.
    /// </summary>
    public async Task ConfigureTunnelIngressAsync(
        string token,
        string accountId,
        string tunnelId,
        string hostname,
        string serviceUrl,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(accountId, nameof(accountId));
        ValidateRequiredValue(tunnelId, nameof(tunnelId));
        ValidateRequiredValue(hostname, nameof(hostname));
        ValidateRequiredValue(serviceUrl, nameof(serviceUrl));

        var payload = JsonSerializer.Serialize(new
        {
            config = new
            {
                ingress = new object[]
                {
                    new
                    {
                        // Same host normalization as the DNS record name, so the ingress rule and
                        // CNAME name agree; "App.Example.com." becomes "app.example.com".
                        hostname = hostname.Trim().Trim('.').ToLowerInvariant(),
                        service = serviceUrl.Trim(),
                        originRequest = new { }
                    },
                    new
                    {
                        service = "http_status:404"
                    }
                }
            }
        }, CloudflareJson.SerializerOptions);

        var response = await _transport.SendAsync<CloudflareTunnelConfigurationReference>(
            HttpMethod.Put,
            $"accounts/{accountId.Trim()}/cfd_tunnel/{tunnelId.Trim()}/configurations",
            token.Trim(),
            payload,
            cancellationToken).ConfigureAwait(false);

        if (!response.Success)
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to configure Cloudflare tunnel '{tunnelId}'."), (int)response.StatusCode);
    }

    /// <summary>
    /// Creates a proxied or unproxied CNAME; tags are optional and are dropped on a second attempt
    /// when the zone refuses them.
    /// </summary>
    public async Task<CloudflareCreatedDnsRecord> CreateDnsRecordAsync(
        string token,
        string zoneId,
        string fullHostname,
        string content,
        string comment,
        IReadOnlyList<string> tags,
        bool proxied,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(zoneId, nameof(zoneId));
        ValidateRequiredValue(fullHostname, nameof(fullHostname));
        ValidateRequiredValue(content, nameof(content));
        ValidateRequiredValue(comment, nameof(comment));

        // Drops blank tags, trims the rest and removes case-insensitive duplicates keeping the
        // first; for example [" env ", "ENV", ""] becomes ["env"]; a null list stays null.
        var normalizedTags = tags?
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var response = await CreateDnsRecordCoreAsync(
            token.Trim(),
            zoneId.Trim(),
            fullHostname,
            content,
            comment,
            normalizedTags,
            proxied,
            cancellationToken).ConfigureAwait(false);

        // Retries once, without tags, only when tags were sent and the error text matches one of
        // the phrases in ShouldRetryWithoutTags; any other failure goes straight to the check
        // below.
        if (!response.Success && normalizedTags is { Length: > 0 } && ShouldRetryWithoutTags(response))
            response = await CreateDnsRecordCoreAsync(
                token.Trim(),
                zoneId.Trim(),
                fullHostname,
                content,
                comment,
                null,
                proxied,
                cancellationToken).ConfigureAwait(false);

        // The record must come back with id, type, name and content; a missing field is reported
        // as a failed creation even if Success was true.
        if (!response.Success || string.IsNullOrWhiteSpace(response.Result?.Id) ||
            string.IsNullOrWhiteSpace(response.Result.Type) ||
            string.IsNullOrWhiteSpace(response.Result.Name) ||
            string.IsNullOrWhiteSpace(response.Result.Content))
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to create Cloudflare DNS record '{fullHostname}'."), (int)response.StatusCode);

        return new CloudflareCreatedDnsRecord(
            response.Result.Id,
            response.Result.Type,
            response.Result.Name,
            response.Result.Content);
    }

    /// <summary>
    /// A 404 returns quietly, so removing an already deleted record succeeds; both probe cleanup
    /// paths call this more than once for the same id in failure cases.
    /// </summary>
    public async Task DeleteDnsRecordAsync(
        string token,
        string zoneId,
        string dnsRecordId,
        CancellationToken cancellationToken = default)
    {
        ValidateRequiredValue(token, nameof(token));
        ValidateRequiredValue(zoneId, nameof(zoneId));
        ValidateRequiredValue(dnsRecordId, nameof(dnsRecordId));

        var response = await _transport.SendAsync<CloudflareDeleteReference>(
            HttpMethod.Delete,
            $"zones/{zoneId.Trim()}/dns_records/{dnsRecordId.Trim()}",
            token.Trim(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return;
        if (!response.Success)
            throw new CloudflareApiException(response.GetFirstErrorMessage(
                $"Failed to delete Cloudflare DNS record '{dnsRecordId}'."), (int)response.StatusCode);
    }

    /// <summary>
    /// Lists up to 50 zones and keeps only zones with an id, a name and an owning account id;
    /// returnEmptyOnAuthFailure picks between an empty list and CloudflareAuthException on 401 or
    /// 403.
    /// </summary>
    private async Task<List<CloudflareZone>> LoadAccessibleZonesAsync(
        string token,
        bool returnEmptyOnAuthFailure,
        CancellationToken cancellationToken)
    {
        var response = await _transport.SendAsync<List<CloudflareZone>>(
            HttpMethod.Get,
            "zones?per_page=50",
            token,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            if (returnEmptyOnAuthFailure)
                return new List<CloudflareZone>();
            throw new CloudflareAuthException(response.GetFirstErrorMessage("Cloudflare token cannot load zones."));
        }

        if (!response.Success || response.Result == null)
            throw new CloudflareApiException(
                response.GetFirstErrorMessage("Failed to load Cloudflare zones."),
                (int)response.StatusCode);

        return response.Result
            .Where(zone =>
                !string.IsNullOrWhiteSpace(zone.Id) &&
                !string.IsNullOrWhiteSpace(zone.Name) &&
                !string.IsNullOrWhiteSpace(zone.Account?.Id))
            .ToList();
    }

    /// <summary>
    /// Starts from the distinct accounts that own the given zones, keeping the first per id, then
    /// adds any other accounts the token can list, so no account id appears twice.
    /// </summary>
    private async Task<List<CloudflareAccountReference>> LoadAccessibleAccountsAsync(
        string token,
        IReadOnlyCollection<CloudflareZone> zones,
        CancellationToken cancellationToken)
    {
        var accounts = zones
            .Where(zone => zone.Account is not null && !string.IsNullOrWhiteSpace(zone.Account.Id))
            .Select(zone => zone.Account!)
            .GroupBy(account => account.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        var response = await _transport.SendAsync<List<CloudflareAccountReference>>(
            HttpMethod.Get,
            "accounts?page=1&per_page=50",
            token,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // A token without account read access still gets the accounts derived from its zones
        // instead of an error.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return accounts;
        if (!response.Success || response.Result == null)
            throw new CloudflareApiException(
                response.GetFirstErrorMessage("Failed to load Cloudflare accounts."),
                (int)response.StatusCode);

        // Listed accounts without an id are skipped, and ones already taken from zones keep the
        // zone-derived entry.
        foreach (var account in response.Result.Where(account => !string.IsNullOrWhiteSpace(account.Id)))
        {
            if (accounts.Any(existing => string.Equals(existing.Id, account.Id, StringComparison.Ordinal)))
                continue;
            accounts.Add(account);
        }

        return accounts;
    }

    /// <summary>
    /// Proves DNS edit rights by creating a short-lived TXT record in the zone and deleting it;
    /// true means both steps worked, false means the create was refused with 401 or 403.
    /// </summary>
    private async Task<bool> ProbeDnsEditAsync(
        string zoneId,
        string zoneName,
        string token,
        CancellationToken cancellationToken)
    {
        // Set only between a successful create and a successful delete, so the finally block
        // retries deletion only when the first delete threw.
        string? recordId = null;

        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "TXT",
                name = BuildValidationDnsRecordName(zoneName),
                content = ValidationTxtValue,
                ttl = 60
            }, CloudflareJson.SerializerOptions);

            var response = await _transport.SendAsync<CloudflareDnsRecordReference>(
                HttpMethod.Post,
                $"zones/{zoneId}/dns_records",
                token,
                payload,
                cancellationToken).ConfigureAwait(false);

            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return false;
            if (!response.Success || string.IsNullOrWhiteSpace(response.Result?.Id))
                throw new CloudflareApiException(
                    response.GetFirstErrorMessage(
                        $"Cloudflare DNS validation failed for zone '{zoneName}'."),
                    (int)response.StatusCode);

            // Cleared right after the delete returns; if the delete throws, the id stays set and
            // the finally block makes one more attempt.
            recordId = response.Result.Id;
            await DeleteDnsRecordAsync(token, zoneId, recordId, cancellationToken).ConfigureAwait(false);
            recordId = null;
            return true;
        }
        finally
        {
            // The retry's own errors are swallowed so the exception from the first delete is the
            // one callers see.
            if (!string.IsNullOrWhiteSpace(recordId))
            {
                try
                {
                    await DeleteDnsRecordAsync(token, zoneId, recordId, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Proves tunnel rights by listing tunnels, then creating and deleting a throwaway tunnel; only
    /// 401 or 403 on the list or create step gives false, other failures throw.
    /// </summary>
    private async Task<bool> ProbeCloudflaredEditAsync(
        string accountId,
        string token,
        CancellationToken cancellationToken)
    {
        string? tunnelId = null;

        try
        {
            // A cheap one-item list that lets a refused token return false before anything is
            // created.
            var listResponse = await _transport.SendAsync<List<CloudflareTunnelReference>>(
                HttpMethod.Get,
                $"accounts/{accountId}/cfd_tunnel?is_deleted=false&per_page=1",
                token,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (listResponse.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return false;
            if (!listResponse.Success)
                throw new CloudflareApiException(
                    listResponse.GetFirstErrorMessage(
                        $"Cloudflare tunnel listing failed for account '{accountId}'."),
                    (int)listResponse.StatusCode);

            var createPayload = JsonSerializer.Serialize(new
            {
                name = BuildValidationTunnelName(),
                config_src = "cloudflare"
            }, CloudflareJson.SerializerOptions);

            var createResponse = await _transport.SendAsync<CloudflareTunnelReference>(
                HttpMethod.Post,
                $"accounts/{accountId}/cfd_tunnel",
                token,
                createPayload,
                cancellationToken).ConfigureAwait(false);

            if (createResponse.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return false;
            if (!createResponse.Success || string.IsNullOrWhiteSpace(createResponse.Result?.Id))
                throw new CloudflareApiException(
                    createResponse.GetFirstErrorMessage(
                        $"Cloudflare tunnel creation failed for account '{accountId}'."),
                    (int)createResponse.StatusCode);

            // Same pattern as the DNS probe: the id stays set only if the delete below throws,
            // which triggers one silent retry in the finally block.
            tunnelId = createResponse.Result.Id;
            await DeleteTunnelAsync(token, accountId, tunnelId, cancellationToken).ConfigureAwait(false);
            tunnelId = null;
            return true;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(tunnelId))
            {
                try
                {
                    await DeleteTunnelAsync(token, accountId, tunnelId, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the transport task without awaiting it so the caller can inspect the raw response
    /// and decide whether to retry without tags.
    /// </summary>
    private Task<CloudflareApiResponse<CloudflareDnsRecordReference>> CreateDnsRecordCoreAsync(
        string token,
        string zoneId,
        string fullHostname,
        string content,
        string comment,
        IReadOnlyList<string>? tags,
        bool proxied,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new
        {
            type = "CNAME",
            name = fullHostname.Trim().Trim('.').ToLowerInvariant(),
            content = content.Trim().Trim('.').ToLowerInvariant(),
            ttl = 1,
            proxied,
            comment = comment.Trim(),
            tags
        }, CloudflareJson.SerializerOptions);

        return _transport.SendAsync<CloudflareDnsRecordReference>(
            HttpMethod.Post,
            $"zones/{zoneId}/dns_records",
            token,
            payload,
            cancellationToken);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all throw ArgumentException naming the parameter;
    /// callers trim only after this check passes.
    /// </summary>
    private static void ValidateRequiredValue(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{paramName} must not be empty.", paramName);
    }

    private static bool IsAccountOwnedToken(string token)
    {
        // Case-insensitive, so a prefix in capitals also skips token verification.
        return token.StartsWith(AccountOwnedTokenPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildValidationDnsRecordName(string zoneName)
    {
        // The prefix is 20 characters and the GUID adds 32 hex digits; cutting at 40 keeps 20 of
        // those digits before the zone name is appended, for example "_lornera-validation-" plus
        // 20 hex digits plus ".example.com".
        return $"_lornera-validation-{Guid.NewGuid():N}"[..40] + $".{zoneName}";
    }

    private static string BuildValidationTunnelName()
    {
        // The prefix is 19 characters, so cutting at 31 keeps 12 hex digits of the GUID, giving a
        // 31-character tunnel name that differs on each probe.
        return $"lornera-validation-{Guid.NewGuid():N}"[..31];
    }

    private static bool ShouldRetryWithoutTags(CloudflareApiResponse<CloudflareDnsRecordReference> response)
    {
        // The empty fallback means a response with no error message never triggers a retry.
        var message = response.GetFirstErrorMessage(string.Empty);
        // Matches known phrases about tags being refused; the last case needs both "dns record
        // has" and "tags", so a message such as "DNS record has 2 tags, exceeding the quota of 0"
        // matches on two counts.
        return !string.IsNullOrWhiteSpace(message) &&
               (message.Contains("exceeding the quota of 0", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("tags are not allowed", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("tags are unsupported", StringComparison.OrdinalIgnoreCase) ||
                (message.Contains("dns record has", StringComparison.OrdinalIgnoreCase) &&
                 message.Contains("tags", StringComparison.OrdinalIgnoreCase)));
    }

    private static string? ExtractTunnelToken(JsonElement result)
    {
        // A plain string result is the token itself.
        if (result.ValueKind == JsonValueKind.String)
            return result.GetString();

        // Otherwise an object with a string "token" property is accepted; any other shape,
        // including an absent result, gives null.
        if (result.ValueKind == JsonValueKind.Object &&
            result.TryGetProperty("token", out var tokenElement) &&
            tokenElement.ValueKind == JsonValueKind.String)
            return tokenElement.GetString();

        return null;
    }
}

/// <summary>
/// Shape of the token verify result; only Status is read, to decide whether the token is active.
/// </summary>
internal sealed class TokenVerifyResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }
}

/// <summary>
/// Shared shape for DNS records that are created, listed and probed; every field is nullable
/// because the callers check the ones they need before use.
/// </summary>
internal sealed class CloudflareDnsRecordReference
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("content")]
    public string? Content { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("comment")]
    public string? Comment { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }
}
