using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Decides what one listening port is: noise and blocked ports are not probed; the root is probed
/// and, when it redirects to a local origin, that origin is read for the title and becomes the
/// app's address (an HTTP port redirecting to the HTTPS port reports the HTTPS app); a root that
/// scores below the app bar gets the API candidates tried. The app is named by its page title,
/// else by its process.
/// </summary>
public sealed class AppDiscoveryService : IAppDiscoveryService
{
    private readonly ILocalEndpointProbeService _endpointProbeService;
    private readonly IHttpProbeService _httpProbeService;
    private readonly IApiDiscoveryService _apiDiscoveryService;
    private readonly IAppConfidenceScorer _confidenceScorer;
    private readonly IDiscoveryNoisePolicy _noisePolicy;
    private readonly IPortSafetyPolicy _safetyPolicy;
    private readonly IAppFilter _appFilter;
    private readonly IDiscoveryBudgetPolicy _budgetPolicy;
    private readonly ILogger<AppDiscoveryService> _logger;

    public AppDiscoveryService(
        ILocalEndpointProbeService endpointProbeService,
        IHttpProbeService httpProbeService,
        IApiDiscoveryService apiDiscoveryService,
        IAppConfidenceScorer confidenceScorer,
        IDiscoveryNoisePolicy noisePolicy,
        IPortSafetyPolicy safetyPolicy,
        IAppFilter appFilter,
        IDiscoveryBudgetPolicy budgetPolicy,
        ILogger<AppDiscoveryService> logger)
    {
        _endpointProbeService = endpointProbeService;
        _httpProbeService = httpProbeService;
        _apiDiscoveryService = apiDiscoveryService;
        _confidenceScorer = confidenceScorer;
        _noisePolicy = noisePolicy;
        _safetyPolicy = safetyPolicy;
        _appFilter = appFilter;
        _budgetPolicy = budgetPolicy;
        _logger = logger;
    }

    public async Task<DiscoveredLocalApp?> DiscoverAsync(PortInfo port, CancellationToken cancellationToken = default)
    {
        var process = (port as ListeningPortInfo)?.Process;
        if (_noisePolicy.IsNoise(port))
        {
            _logger.LogDebug("Discovery skipped port={Port} reason=Noise", port.Port);
            return null;
        }

        var safety = _safetyPolicy.Assess(port, process);
        if (safety.Level == PortSafetyLevel.Blocked)
        {
            _logger.LogDebug("Discovery skipped port={Port} reason={Reason}", port.Port, safety.Reason);
            return null;
        }

        var root = await _endpointProbeService.ProbeRootAsync(port, cancellationToken).ConfigureAwait(false);
        if (!root.IsHttp)
        {
            _logger.LogDebug("Discovery found no HTTP port={Port} reason={Reason}", port.Port, root.FailureReason);
            return null;
        }

        var origin = new Uri(new Uri(root.ShareUrl!).GetLeftPart(UriPartial.Authority));
        var allowInvalidCertificate = root.AllowInvalidOriginCertificate;
        if (root.IsRedirect
            && LocalAppIdentity.TryGetLocalHttpRedirectOrigin(root.RedirectLocation, root.ShareUrl, out var redirectOrigin))
        {
            var target = await _httpProbeService
                .ProbeAsync(new Uri(redirectOrigin!, root.RedirectLocation!), followRedirects: true, cancellationToken)
                .ConfigureAwait(false);
            if (target.IsHttp)
            {
                if (!DiscoveredAppTitleHeuristics.HasMeaningfulTitle(root.Title))
                {
                    root.Title = target.Title;
                    root.Fingerprint = target.Fingerprint;
                }

                root.Signals = root.Signals.Union(target.Signals, StringComparer.OrdinalIgnoreCase).ToList();
                origin = redirectOrigin!;
                allowInvalidCertificate = target.AllowInvalidOriginCertificate;
            }
        }

        root.Confidence = _confidenceScorer.Score(root);
        var probe = root;
        if (root.Confidence.Value < _budgetPolicy.MinimumAppConfidenceScore)
        {
            var api = await _apiDiscoveryService.DiscoverAsync(port, root, cancellationToken).ConfigureAwait(false);
            if (api is not null && !ReferenceEquals(api, root))
            {
                api.Confidence = _confidenceScorer.Score(api);
                if (api.Confidence.Value > root.Confidence.Value)
                {
                    probe = api;
                }
            }
        }

        if (!_appFilter.ShouldInclude(probe, process, safety))
        {
            _logger.LogDebug("Discovery filtered port={Port} score={Score}", port.Port, probe.Confidence.Value);
            return null;
        }

        var app = new LocalApp
        {
            Name = DiscoveredAppTitleHeuristics.HasMeaningfulTitle(root.Title) ? root.Title! : process?.ProcessName ?? string.Empty,
            Port = origin.Port,
            ShareUrl = origin.GetLeftPart(UriPartial.Authority),
            AllowInvalidOriginCertificate = allowInvalidCertificate,
            Fingerprint = root.Fingerprint ?? probe.Fingerprint
        };
        _logger.LogDebug("Discovery found app port={Port} appPort={AppPort} score={Score}", port.Port, app.Port, probe.Confidence.Value);
        return new DiscoveredLocalApp { App = app, Probe = probe, SafetyAssessment = safety, Process = process };
    }
}
