using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// One probe: an attempt within the HTTP budget, a second over HTTPS within the fallback budget
/// when the policy sees a TLS port, then fingerprinting. Redirects are followed only when asked,
/// only to local hosts and for at most three hops.
/// </summary>
public sealed class HttpProbeService : IHttpProbeService
{
    private const int MaxRedirectHops = 3;

    private readonly IHttpProbeTransport _transport;
    private readonly IHttpProbeFingerprintService _fingerprintService;
    private readonly IHttpsFallbackPolicy _httpsFallbackPolicy;
    private readonly IDiscoveryBudgetPolicy _budgetPolicy;

    public HttpProbeService(
        IHttpProbeTransport transport,
        IHttpProbeFingerprintService fingerprintService,
        IHttpsFallbackPolicy httpsFallbackPolicy,
        IDiscoveryBudgetPolicy budgetPolicy)
    {
        _transport = transport;
        _fingerprintService = fingerprintService;
        _httpsFallbackPolicy = httpsFallbackPolicy;
        _budgetPolicy = budgetPolicy;
    }

    public async Task<HttpProbeResult> ProbeAsync(Uri uri, bool followRedirects, CancellationToken cancellationToken)
    {
        var result = await ProbeOnceAsync(uri, cancellationToken).ConfigureAwait(false);
        for (var hop = 0; followRedirects && hop < MaxRedirectHops && TryGetLocalRedirectTarget(result, out var target); hop++)
        {
            result = await ProbeOnceAsync(target!, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<HttpProbeResult> ProbeOnceAsync(Uri uri, CancellationToken cancellationToken)
    {
        var isHttps = uri.Scheme == Uri.UriSchemeHttps;
        var result = await _transport
            .SendAsync(uri, isHttps ? _budgetPolicy.HttpsFallbackTimeout : _budgetPolicy.HttpProbeTimeout, isHttps, cancellationToken)
            .ConfigureAwait(false);

        if (_httpsFallbackPolicy.ShouldTryHttps(result))
        {
            var httpsUri = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = uri.Port }.Uri;
            var httpsResult = await _transport
                .SendAsync(httpsUri, _budgetPolicy.HttpsFallbackTimeout, allowInvalidCertificate: true, cancellationToken)
                .ConfigureAwait(false);
            if (httpsResult.IsHttp)
            {
                result = httpsResult;
            }
        }

        _fingerprintService.Apply(result);
        return result;
    }

    private static bool TryGetLocalRedirectTarget(HttpProbeResult result, out Uri? target)
    {
        target = null;
        if (!result.IsRedirect
            || !LocalAppIdentity.TryGetLocalHttpRedirectOrigin(result.RedirectLocation, result.ShareUrl, out _))
        {
            return false;
        }

        // The origin check above passed, so the location is absolute http(s) or resolves against
        // the probed URL.
        return (Uri.TryCreate(result.RedirectLocation, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
               || Uri.TryCreate(new Uri(result.ShareUrl!), result.RedirectLocation, out target);
    }
}
