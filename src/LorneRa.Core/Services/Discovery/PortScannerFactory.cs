using System.Net;
using System.Net.Sockets;
using LorneRa.Core.Interfaces.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Builds the scanner over the platform's listening-port provider (chosen at registration) and the
/// enricher.
/// </summary>
public sealed class PortScannerFactory : IPortScannerFactory
{
    private readonly IListeningPortProvider _portProvider;
    private readonly IListeningPortEnricher _portEnricher;
    private readonly ILogger<PortScannerFactory> _logger;

    public PortScannerFactory(
        IListeningPortProvider portProvider,
        IListeningPortEnricher portEnricher,
        ILogger<PortScannerFactory> logger)
    {
        _portProvider = portProvider;
        _portEnricher = portEnricher;
        _logger = logger;
    }

    public IPortScanner Create() => new ListeningPortScanner(_portProvider, _portEnricher, _logger);

    /// <summary>
    /// Returns one ListeningPortInfo per port number. When a port is bound on several addresses,
    /// the one the loopback probes reach best wins: 127.0.0.1, 0.0.0.0, ::1, ::, then any other.
    /// </summary>
    private sealed class ListeningPortScanner : IPortScanner
    {
        private readonly IListeningPortProvider _portProvider;
        private readonly IListeningPortEnricher _portEnricher;
        private readonly ILogger _logger;

        public ListeningPortScanner(IListeningPortProvider portProvider, IListeningPortEnricher portEnricher, ILogger logger)
        {
            _portProvider = portProvider;
            _portEnricher = portEnricher;
            _logger = logger;
        }

        public Task<IReadOnlyList<PortInfo>> ScanAsync(CancellationToken cancellationToken = default) =>
            Task.Run(
                () =>
                {
                    var ports = _portEnricher.Enrich(_portProvider.GetListeningPorts());
                    IReadOnlyList<PortInfo> unique = ports
                        .GroupBy(port => port.Port)
                        .Select(group => group.OrderBy(port => GetAddressRank(port.Address)).First())
                        .ToList();
                    _logger.LogDebug("Port scan completed listeners={Listeners} ports={Ports}", ports.Count, unique.Count);
                    return unique;
                },
                cancellationToken);

        private static int GetAddressRank(IPAddress address) =>
            address.Equals(IPAddress.Loopback) ? 0
            : address.Equals(IPAddress.Any) ? 1
            : address.Equals(IPAddress.IPv6Loopback) ? 2
            : address.Equals(IPAddress.IPv6Any) ? 3
            : address.AddressFamily == AddressFamily.InterNetwork ? 4
            : 5;
    }
}
