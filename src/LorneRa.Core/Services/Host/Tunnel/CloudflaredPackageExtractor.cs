/*
 * Opens the package as a gzip stream, reads it as tar entry by entry, and writes the first regular
 * file whose name matches the target's entry name to destinationPath, replacing any file already
 * there. Packages of another kind, or targets with no entry name, are refused before the file is
 * opened. A package with no matching entry ends in InvalidDataException.
 */
using System.Formats.Tar;
using System.IO.Compression;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Takes the cloudflared binary out of a .tgz release package.
/// </summary>
public sealed class CloudflaredPackageExtractor : ICloudflaredPackageExtractor
{
    public async Task ExtractAsync(string packagePath, CloudflaredBinaryTarget target, string destinationPath)
    {
        if (target.PackageKind != CloudflaredBinaryPackageKind.TarGzip || string.IsNullOrWhiteSpace(target.PackageEntryName))
        {
            throw new NotSupportedException($"{target.AssetName} is not a tar.gz package with a named entry.");
        }

        await using var package = File.OpenRead(packagePath);
        await using var gzip = new GZipStream(package, CompressionMode.Decompress);
        await using var reader = new TarReader(gzip);
        while (await reader.GetNextEntryAsync().ConfigureAwait(false) is { } entry)
        {
            // Entries may be stored as "cloudflared" or "./cloudflared".
            var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
            // Directories, links and other entry types are skipped even when their name matches,
            // so only real file content is written out.
            if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile
                && string.Equals(name, target.PackageEntryName, StringComparison.Ordinal))
            {
                await entry.ExtractToFileAsync(destinationPath, overwrite: true).ConfigureAwait(false);
                return;
            }
        }

        throw new InvalidDataException($"{target.AssetName} does not contain {target.PackageEntryName}.");
    }
}
