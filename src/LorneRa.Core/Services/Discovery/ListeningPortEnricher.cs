using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Turns provider output into ListeningPortInfo and replaces an owner known only by its id with the
/// full process metadata. An owner whose metadata cannot be read keeps its id.
/// </summary>
public sealed class ListeningPortEnricher : IListeningPortEnricher
{
    private readonly IProcessMetadataProvider _processMetadataProvider;

    public ListeningPortEnricher(IProcessMetadataProvider processMetadataProvider)
    {
        _processMetadataProvider = processMetadataProvider;
    }

    public IReadOnlyList<PortInfo> Enrich(IReadOnlyList<PortInfo> ports)
    {
        var metadataByProcessId = new Dictionary<int, ProcessMetadata?>();
        var enriched = new List<PortInfo>(ports.Count);
        foreach (var port in ports)
        {
            var info = ListeningPortInfo.FromPortInfo(port);
            if (info.Process is { ProcessId: > 0 } owner)
            {
                if (!metadataByProcessId.TryGetValue(owner.ProcessId, out var metadata))
                {
                    metadata = _processMetadataProvider.GetProcessMetadata(owner.ProcessId);
                    metadataByProcessId[owner.ProcessId] = metadata;
                }

                info.Process = metadata ?? owner;
            }

            enriched.Add(info);
        }

        return enriched;
    }
}
