namespace LorneRa.Core.Services.Refresh;

/// <summary>
/// What one port snapshot changed: ports to probe at once, and whether a known app went away.
/// </summary>
internal sealed record OpenPortRefreshResult(IReadOnlySet<int> NewlyOpenedPorts, bool RemovedApp);
