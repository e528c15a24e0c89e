using System.Net.NetworkInformation;
using LorneRa.Core.Interfaces.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Fallback for platforms without an owner-aware provider: the OS listener list, without process
/// information, so owner changes on these ports cannot be seen.
/// </summary>
public sealed class IpGlobalPropertiesListeningPortProvider : IListeningPortProvider
{
    public IReadOnlyList<PortInfo> GetListeningPorts() =>
        IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Select(endpoint => new PortInfo { Port = endpoint.Port, Address = endpoint.Address })
            .ToList();
}
