namespace LorneRa.Core.Services.Discovery.Linux;

/// <summary>
/// The real /proc reads. The Try* reads and the enumerations answer empty when a process went away
/// or its entries are not readable by this user; ReadAllLines throws like File.ReadAllLines.
/// </summary>
internal sealed class LinuxProcFileSystem : ILinuxProcFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public string[] ReadAllLines(string path) => File.ReadAllLines(path);

    public string TryReadAllText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    public string TryReadLinkTarget(string path)
    {
        try
        {
            return new FileInfo(path).LinkTarget ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    public IEnumerable<string> EnumerateDirectories(string path)
    {
        try
        {
            return Directory.GetDirectories(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public IEnumerable<string> EnumerateFileSystemEntries(string path)
    {
        try
        {
            return Directory.GetFileSystemEntries(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
