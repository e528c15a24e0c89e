using LorneRa.Core.Interfaces.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// For platforms where process owners cannot be read: every owner stays unknown.
/// </summary>
public sealed class NoOpProcessMetadataProvider : IProcessMetadataProvider
{
    public ProcessMetadata? GetProcessMetadata(int processId) => null;
}
