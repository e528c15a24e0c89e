/*
 * Decides whether a listening port serves an HTTP API. It checks the root probe first. Otherwise
 * it probes the candidate paths from the path policy one by one over loopback until the classifier
 * accepts one. It returns the first accepted probe result, or null when the root is not shareable
 * HTTP or no candidate is accepted. The shorter constructors fall back to a default path policy
 * and a logger that discards output.
 */
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Discovery;

public sealed class ApiDiscoveryService : IApiDiscoveryService
{
    private readonly IHttpProbeService _httpProbeService;
    private readonly IApiProbeClassifier _apiProbeClassifier;
    private readonly IApiProbePathPolicy _probePathPolicy;
    private readonly ILogger<ApiDiscoveryService> _logger;

    public ApiDiscoveryService(
        IHttpProbeService httpProbeService,
        IApiProbeClassifier apiProbeClassifier)
        : this(
            httpProbeService,
            apiProbeClassifier,
            new ApiProbePathPolicy(),
            NullLogger<ApiDiscoveryService>.Instance)
    {
    }

    public ApiDiscoveryService(
        IHttpProbeService httpProbeService,
        IApiProbeClassifier apiProbeClassifier,
        ILogger<ApiDiscoveryService> logger)
        : this(
            httpProbeService,
            apiProbeClassifier,
            new ApiProbePathPolicy(),
            logger)
    {
    }

    public ApiDiscoveryService(
        IHttpProbeService httpProbeService,
        IApiProbeClassifier apiProbeClassifier,
        IApiProbePathPolicy probePathPolicy,
        ILogger<ApiDiscoveryService> logger)
    {
        _httpProbeService = httpProbeService;
        _apiProbeClassifier = apiProbeClassifier;
        _probePathPolicy = probePathPolicy;
        _logger = logger;
    }

    public async Task<HttpProbeResult?> DiscoverAsync(
        PortInfo portInfo,
        HttpProbeResult rootProbe,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("API discovery started port={Port}", portInfo.Port);

        // A root probe that already classifies as an API is returned as is, so no further requests
        // are made.
        if (_apiProbeClassifier.IsApi(rootProbe))
        {
            _logger.LogDebug(
                "API discovery accepted root probe port={Port}",
                portInfo.Port);

            return rootProbe;
        }

        // A root that is not HTTP, or not shareable, ends discovery before any path is probed.
        if (!rootProbe.IsHttp || !rootProbe.IsShareable)
        {
            _logger.LogDebug(
                "API discovery skipped port={Port} reason=RootProbeNotHttpOrNotShareable",
                portInfo.Port);

            return null;
        }

        // A blank scheme from the root probe falls back to plain http.
        var scheme = string.IsNullOrWhiteSpace(rootProbe.Scheme)
            ? "http"
            : rootProbe.Scheme;

        // Requests go to loopback, not to portInfo.Address; only the address family of that
        // address is used.
        var host = GetProbeHost(portInfo.Address);

        foreach (var path in _probePathPolicy.GetCandidatePaths(rootProbe))
        {
            // Cancellation is checked before each request, so a cancelled scan stops between
            // probes.
            cancellationToken.ThrowIfCancellationRequested();

            var uri = new Uri($"{scheme}://{host}:{portInfo.Port}{path}");

            // Redirects are followed, so the classifier sees the final response rather than the
            // redirect itself.
            var candidate = await _httpProbeService
                .ProbeAsync(uri, followRedirects: true, cancellationToken)
                .ConfigureAwait(false);

            if (_apiProbeClassifier.IsApi(candidate))
            {
                _logger.LogDebug(
                    "API discovery accepted candidate port={Port} path={Path}",
                    portInfo.Port,
                    path);

                // Paths are tried in policy order, and later paths are not probed once one is
                // accepted.
                return candidate;
            }
        }

        _logger.LogDebug(
            "API discovery completed port={Port} result=NotDetected",
            portInfo.Port);

        return null;
    }

    /// <summary>
    /// IPv6 maps to the bracketed IPv6 loopback that a URI needs for a literal IPv6 host; any other
    /// family, IPv4 included, maps to 127.0.0.1.
    /// </summary>
    private static string GetProbeHost(IPAddress address)
    {
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return "[::1]";
        }

        return "127.0.0.1";
    }
}
