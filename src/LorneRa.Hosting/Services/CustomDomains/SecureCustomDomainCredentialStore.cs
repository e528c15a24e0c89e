/*
 * Keeps one secret token per DNS provider id in the operating system's credential facility. Each
 * public method normalizes the id and then holds a single-permit gate while it works. On Windows,
 * tokens are DPAPI-encrypted for the current user and kept in a JSON file under the app data
 * directory, which is rewritten on each change. On macOS the `security` command is used, and on
 * Linux `secret-tool`, each run as a child process through RunProcessAsync. Any other operating
 * system gets PlatformNotSupportedException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Hosting.Interfaces.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Stores DNS provider tokens behind the OS security boundary.
/// </summary>
public sealed class SecureCustomDomainCredentialStore : ICustomDomainCredentialStore
{
    /// <summary>
    /// Used as the keychain service name on macOS and as the secret-tool "service" attribute on
    /// Linux. On Windows it prefixes the DPAPI entropy through GetCredentialKey.
    /// </summary>
    private const string ServiceName = "LorneRa.CustomDomains";
    private const string FileName = "custom-domain-credentials.json";
    /// <summary>
    /// Marks entries written by ProtectWindowsPayload. GetWindowsTokenAsync deletes any stored
    /// entry that lacks it.
    /// </summary>
    private const string WindowsPayloadPrefix = "gcv2:dpapi:";
    /// <summary>
    /// Web defaults give camelCase property names, so the file looks like {"tokens":
    /// {"example-dns": "gcv2:dpapi:..."}}.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IAppDataPathProvider _pathProvider;
    /// <summary>
    /// Has one permit, so gets, saves and deletes on this instance run one at a time. Without it,
    /// two read-modify-write passes over the JSON file could interleave and drop an entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SecureCustomDomainCredentialStore(IAppDataPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public async Task<string?> GetTokenAsync(
        string providerId,
        CancellationToken cancellationToken = default)
    {
        // Normalizing before waiting on the gate means a null or bad id fails without ever taking
        // the permit.
        var account = NormalizeProviderId(providerId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return await GetWindowsTokenAsync(account, cancellationToken).ConfigureAwait(false);
            }

            var secret = await GetSystemSecretAsync(account, cancellationToken).ConfigureAwait(false);
            // If the tool prints only whitespace, the provider is reported as having no token,
            // just as when the lookup fails.
            return string.IsNullOrWhiteSpace(secret) ? null : secret;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveTokenAsync(
        string providerId,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Checked before the gate, so an empty or whitespace token never reaches storage.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Token must not be empty.", nameof(token));
        }

        var account = NormalizeProviderId(providerId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Trimming here means "  abc\n" is stored and later returned as "abc".
                await SaveWindowsTokenAsync(account, token.Trim(), cancellationToken).ConfigureAwait(false);
                return;
            }

            await SaveSystemSecretAsync(account, token.Trim(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteTokenAsync(string providerId, CancellationToken cancellationToken = default)
    {
        var account = NormalizeProviderId(providerId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Removing an absent key does nothing. If this was the last token,
                // WriteFileDocumentAsync deletes the file instead of writing an empty one.
                var document = await ReadFileDocumentAsync(cancellationToken).ConfigureAwait(false);
                document.Tokens.Remove(account);
                await WriteFileDocumentAsync(document, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The delete commands' exit codes are not checked, so deleting a provider that has no
            // stored secret does not throw.
            await DeleteSystemSecretAsync(account, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task<string?> GetWindowsTokenAsync(
        string account,
        CancellationToken cancellationToken)
    {
        var document = await ReadFileDocumentAsync(cancellationToken).ConfigureAwait(false);
        if (!document.Tokens.TryGetValue(account, out var protectedToken) || string.IsNullOrWhiteSpace(protectedToken))
        {
            return null;
        }

        // An entry without the prefix cannot be decrypted here. It is dropped, the file is
        // rewritten, and the caller sees null, as if nothing were stored.
        if (!protectedToken.StartsWith(WindowsPayloadPrefix, StringComparison.Ordinal))
        {
            document.Tokens.Remove(account);
            await WriteFileDocumentAsync(document, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // If decryption fails, the result is null but the entry stays in the file, unlike the
        // missing-prefix case above.
        return TryUnprotectWindowsPayload(GetCredentialKey(account), protectedToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task SaveWindowsTokenAsync(
        string account,
        string token,
        CancellationToken cancellationToken)
    {
        var document = await ReadFileDocumentAsync(cancellationToken).ConfigureAwait(false);
        document.Tokens[account] = ProtectWindowsPayload(GetCredentialKey(account), token);
        await WriteFileDocumentAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file, or JSON whose root is the literal null, both give an empty document.
    /// Malformed JSON throws from DeserializeAsync.
    /// </summary>
    private async Task<CredentialDocument> ReadFileDocumentAsync(CancellationToken cancellationToken)
    {
        var path = GetFilePath();
        if (!File.Exists(path))
        {
            return new CredentialDocument();
        }

        await using var stream = File.OpenRead(path);
        var document = await JsonSerializer
            .DeserializeAsync<CredentialDocument>(stream, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        return document ?? new CredentialDocument();
    }

    private async Task WriteFileDocumentAsync(CredentialDocument document, CancellationToken cancellationToken)
    {
        var path = GetFilePath();
        // An empty token map removes the file rather than leaving an empty document on disk.
        if (document.Tokens.Count == 0)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Create truncates any existing file before the whole document is written again.
        await using (var stream = File.Create(path))
        {
            await JsonSerializer
                .SerializeAsync(stream, document, SerializerOptions, cancellationToken)
                .ConfigureAwait(false);

            // Called while the stream is still open. It only changes modes on Linux and macOS and
            // returns at once elsewhere.
            RestrictFilePermissions(path);
        }
    }

    private async Task<string?> GetSystemSecretAsync(string account, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsMacOS())
        {
            var result = await RunProcessAsync(
                "security",
                ["find-generic-password", "-a", account, "-s", ServiceName, "-w"],
                standardInput: null,
                cancellationToken).ConfigureAwait(false);
            // With -w, `security` prints only the password. Any non-zero exit, including "not
            // found", is treated as no token.
            return result.ExitCode == 0 ? result.StandardOutput.TrimEnd('\r', '\n') : null;
        }

        if (OperatingSystem.IsLinux())
        {
            var result = await RunProcessAsync(
                "secret-tool",
                ["lookup", "application", "LorneRa", "service", ServiceName, "account", account],
                standardInput: null,
                cancellationToken).ConfigureAwait(false);
            // secret-tool prints the stored secret followed by a line break, which TrimEnd
            // removes. A non-zero exit gives null.
            return result.ExitCode == 0 ? result.StandardOutput.TrimEnd('\r', '\n') : null;
        }

        throw new PlatformNotSupportedException("Secure credential storage is not available on this operating system.");
    }

    private static async Task SaveSystemSecretAsync(
        string account,
        string token,
        CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsMacOS())
        {
            // Here the token is passed on the command line after -w. The -U flag updates an
            // existing item for the same account and service instead of failing.
            await RunRequiredProcessAsync(
                "security",
                ["add-generic-password", "-a", account, "-s", ServiceName, "-w", token, "-U"],
                standardInput: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            // secret-tool store reads the secret from standard input, so the token goes through
            // standardInput rather than the argument list.
            await RunRequiredProcessAsync(
                "secret-tool",
                ["store", "--label", $"LorneRa {account} token",
                    "application", "LorneRa", "service", ServiceName, "account", account],
                token,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        throw new PlatformNotSupportedException("Secure credential storage is not available on this operating system.");
    }

    private static async Task DeleteSystemSecretAsync(string account, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsMacOS())
        {
            await RunProcessAsync(
                "security",
                ["delete-generic-password", "-a", account, "-s", ServiceName],
                standardInput: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            await RunProcessAsync(
                "secret-tool",
                ["clear", "application", "LorneRa", "service", ServiceName, "account", account],
                standardInput: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        throw new PlatformNotSupportedException("Secure credential storage is not available on this operating system.");
    }

    /// <summary>
    /// Wraps RunProcessAsync for the save paths, turning any non-zero exit code into
    /// InvalidOperationException.
    /// </summary>
    private static async Task RunRequiredProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        var result = await RunProcessAsync(fileName, arguments, standardInput, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"Secure credential storage command '{fileName}' failed.");
        }
    }

    private static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        try
        {
            // UseShellExecute is false so the streams can be redirected. Standard input is
            // redirected only when there is something to write.
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = standardInput is not null,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            foreach (var argument in arguments)
            {
                // ArgumentList passes each value as a separate argument, so spaces in the
                // secret-tool label need no quoting.
                process.StartInfo.ArgumentList.Add(argument);
            }

            if (!process.Start())
            {
                throw new InvalidOperationException(
                    $"Secure credential storage command '{fileName}' could not be started.");
            }

            // Closing standard input sends end-of-file, which lets a tool that reads its secret
            // from stdin finish reading.
            if (standardInput is not null)
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
                process.StandardInput.Close();
            }

            // Both streams are drained while the process runs. If the code only waited for exit, a
            // full output pipe could block the child and it would never exit.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            var output = await outputTask.ConfigureAwait(false);
            var error = await errorTask.ConfigureAwait(false);
            return new ProcessResult(process.ExitCode, output, error);
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException(
                $"Secure credential storage command '{fileName}' is not available.", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new InvalidOperationException(
                $"Secure credential storage command '{fileName}' is not available.", ex);
        }
    }

    private sealed class CredentialDocument
    {
        /// <summary>
        /// Keys are already lowercased by NormalizeProviderId before any lookup.
        /// </summary>
        public Dictionary<string, string> Tokens { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);

    [SupportedOSPlatform("windows")]
    private static string ProtectWindowsPayload(string credentialKey, string secret)
    {
        var plaintext = System.Text.Encoding.UTF8.GetBytes(secret);
        // The entropy ties each ciphertext to its account. A payload moved under another provider
        // id fails to unprotect, and TryUnprotectWindowsPayload returns null.
        var entropy = System.Text.Encoding.UTF8.GetBytes(credentialKey);
        byte[]? protectedBytes = null;
        try
        {
            // Credential-specific entropy is required for v2+ payloads.
            protectedBytes = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
            return WindowsPayloadPrefix + Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            // The byte buffers are cleared even when Protect throws. The returned string still
            // holds the Base64 ciphertext.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? TryUnprotectWindowsPayload(string credentialKey, string payload)
    {
        byte[]? encrypted = null;
        byte[]? plaintext = null;
        var entropy = System.Text.Encoding.UTF8.GetBytes(credentialKey);
        try
        {
            // The range skips the prefix, which GetWindowsTokenAsync has already checked. Bad
            // Base64 raises FormatException, which becomes null below.
            encrypted = Convert.FromBase64String(payload[WindowsPayloadPrefix.Length..]);
            plaintext = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plaintext);
        }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
        catch (PlatformNotSupportedException) { return null; }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private string GetFilePath()
    {
        return Path.Combine(_pathProvider.GetAppDataDirectory(), FileName);
    }

    /// <summary>
    /// For account "example-dns" this gives "LorneRa.CustomDomains:example-dns".
    /// </summary>
    private static string GetCredentialKey(string account) => $"{ServiceName}:{account}";

    private static string NormalizeProviderId(string providerId)
    {
        // For example, " Example-DNS " becomes "example-dns", so ids that differ only in case or
        // surrounding spaces share one token.
        return providerId.Trim().ToLowerInvariant();
    }

    private static void RestrictFilePermissions(string path)
    {
        // Returns at once on platforms other than Linux and macOS. Elsewhere the mode is set to
        // owner read/write only (0600), and access or platform errors are ignored.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }
    }
}
