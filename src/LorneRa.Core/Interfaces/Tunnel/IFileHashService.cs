namespace LorneRa.Core.Interfaces.Tunnel;

public interface IFileHashService
{
    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex digits.
    /// </summary>
    Task<string> ComputeSha256Async(string path);
}
