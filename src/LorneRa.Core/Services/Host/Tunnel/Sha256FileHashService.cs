/*
 * Reads a file through SHA-256 and returns the 32-byte digest as 64 lowercase hex characters. A
 * missing or unreadable file makes File.OpenRead throw, and the exception reaches the caller.
 */
using LorneRa.Core.Interfaces.Tunnel;
using System.Security.Cryptography;

namespace LorneRa.Core.Services.Host.Tunnel;

public sealed class Sha256FileHashService : IFileHashService
{
    public async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
