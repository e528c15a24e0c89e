/*
 * Keeps a single Cloudflare API token under the "cloudflare" key of a credential store and uses it
 * to list zones. A new token is saved only after the secure-storage health check and Cloudflare's
 * validation both pass. Every read, delete and validate-then-save runs under a one-slot semaphore,
 * so these store operations never overlap. GetAvailableZonesAsync takes and releases the gate
 * through GetStoredTokenAsync, calls the API outside it, and on a credential failure clears the
 * token through ClearStoredTokenAsync. Validation failures come back as result objects, while
 * exception types not caught here propagate.
 */
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;
using Microsoft.Extensions.Logging;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

public sealed class CloudflareAccountService : ICloudflareAccountService
{
    private readonly ICloudflareApiClient _apiClient; // Verifies the token against Cloudflare's API.
    private readonly ICustomDomainCredentialStore _credentialStore; // Stores the user's token in the secure credential store.
    private readonly ISecureCredentialStorageDiagnosticsService _credentialStorageDiagnostics; // Prevents saving the token when secure storage is not healthy.
    private readonly ILogger<CloudflareAccountService> _logger; // Records failures without logging the token itself.
    private readonly SemaphoreSlim _gate = new(1, 1); // The Cloudflare token has exactly one stored value, so serialise reads and writes against secure storage.

    public CloudflareAccountService(
        ICloudflareApiClient apiClient,
        ICustomDomainCredentialStore credentialStore,
        ISecureCredentialStorageDiagnosticsService credentialStorageDiagnostics,
        ILogger<CloudflareAccountService> logger)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _credentialStorageDiagnostics = credentialStorageDiagnostics;
        _logger = logger;
    }

    public async Task<bool> HasStoredTokenAsync(CancellationToken cancellationToken = default)
    {
        // Goes through GetStoredTokenAsync, so a whitespace-only stored value counts as no token;
        // this check only ever sees null or a trimmed non-empty string.
        return !string.IsNullOrWhiteSpace(await GetStoredTokenAsync(cancellationToken).ConfigureAwait(false));
    }

    public async Task<string?> GetStoredTokenAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var token = await _credentialStore.GetTokenAsync("cloudflare", cancellationToken).ConfigureAwait(false);
            // A whitespace-only value becomes null and anything else is trimmed, e.g. " abc \n"
            // returns "abc", so callers need only a null check.
            return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearStoredTokenAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Deleting under the gate means it cannot interleave with a validate-then-save already
            // in progress.
            await _credentialStore.DeleteTokenAsync("cloudflare", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CustomDomainCredentialValidationResult> ValidateAndStoreTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // This check runs before the gate is taken, so an empty token never waits on the gate or
        // touches storage or the API; the reason is None because neither storage nor Cloudflare
        // judged it.
        if (string.IsNullOrWhiteSpace(token))
        {
            return new CustomDomainCredentialValidationResult(false,
                "Token is required.",
                CustomDomainCredentialValidationFailureReason.None);
        }

        // The trimmed value is both validated and saved, so the stored token is exactly what
        // Cloudflare accepted.
        var normalizedToken = token.Trim();

        // The gate is awaited before the try, so a cancelled wait skips the finally and never
        // releases a slot it did not take; once held, it covers the health check, API call and
        // save together.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checking storage first fails fast without a network call; the diagnostic's message
            // is appended to the user-facing text.
            var storageDiagnostic = await _credentialStorageDiagnostics.CheckAsync(cancellationToken).ConfigureAwait(false);
            if (!storageDiagnostic.IsHealthy)
            {
                return new CustomDomainCredentialValidationResult(false,
                    $"Could not save the Cloudflare token securely. {storageDiagnostic.Message}",
                    CustomDomainCredentialValidationFailureReason.SecureStorageUnavailable);
            }

            var validationResult = await _apiClient.ValidateApiTokenAsync(normalizedToken, cancellationToken).ConfigureAwait(false);

            if (!validationResult.IsValid)
            {
                var missingPermissions = validationResult.GetMissingPermissionLabels();
                // Missing permission labels take precedence over the client's message, e.g. labels
                // "DNS Edit" and "Tunnel Edit" give "Missing permissions: DNS Edit, Tunnel Edit.";
                // with no labels and a null ErrorMessage the generic text is used.
                var errorMessage = missingPermissions.Count > 0
                    ? $"Missing permissions: {string.Join(", ", missingPermissions)}."
                    : validationResult.ErrorMessage ?? "The Cloudflare token is not valid for tunnel and DNS management.";

                return new CustomDomainCredentialValidationResult(false,
                    errorMessage,
                    CustomDomainCredentialValidationFailureReason.CloudflareRejected);
            }

            // Nothing is written unless both checks passed, so a rejected token leaves any
            // previously stored token in place.
            await _credentialStore.SaveTokenAsync("cloudflare", normalizedToken, cancellationToken).ConfigureAwait(false);
            return new CustomDomainCredentialValidationResult(true, null, CustomDomainCredentialValidationFailureReason.None);
        }
        catch (CloudflareAuthException)
        {
            // This handler comes before the general CloudflareApiException handler so auth
            // failures get this fixed message.
            return new CustomDomainCredentialValidationResult(false,
                "Invalid Cloudflare token.",
                CustomDomainCredentialValidationFailureReason.CloudflareRejected);
        }
        catch (CloudflareNetworkException)
        {
            // The reason is None because the token itself was never judged, and the stored token
            // is left untouched.
            return new CustomDomainCredentialValidationResult(false,
                "Cloudflare could not be reached right now.",
                CustomDomainCredentialValidationFailureReason.None);
        }
        catch (CloudflareApiException ex)
        {
            // Falls back to fixed text when the exception message is blank.
            return new CustomDomainCredentialValidationResult(false,
                string.IsNullOrWhiteSpace(ex.Message) ? "Cloudflare rejected this token." : ex.Message,
                CustomDomainCredentialValidationFailureReason.CloudflareRejected);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<CloudflareZoneSummary>> GetAvailableZonesAsync(CancellationToken cancellationToken = default)
    {
        // The gate is released once the read returns, so the API call runs without holding it;
        // that lets ClearStoredTokenAsync take the gate below, since SemaphoreSlim is not
        // reentrant.
        var apiToken = await GetStoredTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiToken))
        {
            // No stored token yields an empty list rather than an error.
            return [];
        }

        try
        {
            return await _apiClient.GetZonesAsync(apiToken, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudflareApiException ex) when (IsCredentialFailure(ex))
        {
            // Only credential failures clear the token; other API and network errors propagate,
            // and the log carries the exception but never the token.
            _logger.LogInformation(ex, "Stored Cloudflare token can no longer load zones. Clearing it.");
            await ClearStoredTokenAsync(cancellationToken).ConfigureAwait(false);
            return [];
        }
    }

    private static bool IsCredentialFailure(CloudflareApiException exception)
    {
        // An auth exception or HTTP 401 or 403 means the token itself is bad; e.g. a 429 or 500
        // returns false and the token is kept.
        return exception is CloudflareAuthException || exception.StatusCode is 401 or 403;
    }
}
