/*
 * File and directory reads used by Linux discovery, with Try forms that read text or link targets.
 */
namespace LorneRa.Core.Services.Discovery.Linux;

internal interface ILinuxProcFileSystem
{
    bool DirectoryExists(string path);
    string[] ReadAllLines(string path);
    string TryReadAllText(string path);
    string TryReadLinkTarget(string path);
    IEnumerable<string> EnumerateDirectories(string path);
    IEnumerable<string> EnumerateFileSystemEntries(string path);
}
