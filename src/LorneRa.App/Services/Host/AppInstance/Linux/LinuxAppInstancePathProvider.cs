/*
 * Derives the lock and socket paths for a named instance. Both files share one directory and one
 * file stem built from a hash of the name, so equal names always map to equal paths. Environment
 * lookups, the temp path and the user name are read through delegates, which the internal
 * constructor lets callers replace.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorneRa.App.Services.Host.AppInstance.Linux;

internal sealed class LinuxAppInstancePathProvider : ILinuxAppInstancePathProvider
{
    private readonly Func<string, string?> _getEnvironmentVariable;
    private readonly Func<string> _getTempPath;
    private readonly Func<string> _getUserName;

    public LinuxAppInstancePathProvider()
        : this(Environment.GetEnvironmentVariable, Path.GetTempPath, () => Environment.UserName)
    {
    }

    internal LinuxAppInstancePathProvider(
        Func<string, string?> getEnvironmentVariable,
        Func<string> getTempPath,
        Func<string> getUserName)
    {
        _getEnvironmentVariable = getEnvironmentVariable;
        _getTempPath = getTempPath;
        _getUserName = getUserName;
    }

    public LinuxAppInstancePaths GetPaths(string instanceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceName);

        // Files live in a "lornera" subfolder of XDG_RUNTIME_DIR, or otherwise of a per-user
        // temp folder.
        var baseDirectory = Path.Combine(GetBaseDirectory(), "lornera");
        // The stem is "lornera-" plus 16 lowercase hex characters; ".lock" and ".sock" are
        // appended below.
        var fileStem = $"lornera-{CreateStableSuffix(instanceName)}";

        return new LinuxAppInstancePaths(
            baseDirectory,
            Path.Combine(baseDirectory, $"{fileStem}.lock"),
            Path.Combine(baseDirectory, $"{fileStem}.sock"));
    }

    private string GetBaseDirectory()
    {
        var runtimeDirectory = _getEnvironmentVariable("XDG_RUNTIME_DIR");
        // A blank or relative value is ignored, so a bad variable cannot place the files relative
        // to the working directory.
        if (!string.IsNullOrWhiteSpace(runtimeDirectory) && Path.IsPathFullyQualified(runtimeDirectory))
        {
            return runtimeDirectory;
        }

        return Path.Combine(_getTempPath(), $"lornera-{SanitizePathSegment(_getUserName())}");
    }

    private static string CreateStableSuffix(string instanceName)
    {
        var bytes = Encoding.UTF8.GetBytes(instanceName);
        var hash = SHA256.HashData(bytes);
        // Keeps the first 8 of the 32 hash bytes, which gives 16 hex characters whatever the
        // length of the instance name.
        return Convert.ToHexString(hash[..8]).ToLowerInvariant();
    }

    private static string SanitizePathSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "user";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Every character other than an ASCII letter, digit, '-' or '_' becomes '_', so
            // "j.doe" becomes "j_doe" and the user name cannot add separators or dots to the path.
            builder.Append(character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
                or '-' or '_'
                    ? character
                    : '_');
        }

        return builder.Length == 0 ? "user" : builder.ToString();
    }
}
