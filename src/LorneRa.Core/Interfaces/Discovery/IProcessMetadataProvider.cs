namespace LorneRa.Core.Interfaces.Discovery;

public interface IProcessMetadataProvider
{
    /// <summary>
    /// Null when the process is gone or cannot be read.
    /// </summary>
    ProcessMetadata? GetProcessMetadata(int processId);
}
