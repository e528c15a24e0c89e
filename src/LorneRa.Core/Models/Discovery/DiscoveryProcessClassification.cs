namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// Describes the conservative classification used when process metadata is available.
/// </summary>
public enum DiscoveryProcessClassification
{
    /// <summary>No validated process marker is available.</summary>
    UnknownProcess,

    /// <summary>The listener is owned by a known development runtime or command.</summary>
    KnownDeveloperProcess,

    /// <summary>The listener is owned by a known network or infrastructure product.</summary>
    KnownInfrastructureProcess
}
