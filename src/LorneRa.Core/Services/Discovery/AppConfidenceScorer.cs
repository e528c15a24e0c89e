/*
 * Assigns a confidence score to an HTTP probe, estimating how likely it is that a real application
 * answered. CalculateScore runs an ordered chain of rules in which the first rule that matches
 * returns a fixed value and appends exactly one reason. The highest value is 95 for OpenAPI or
 * Swagger signals, and the lowest is 0 for non-HTTP, non-shareable or proxy default pages. Score
 * wraps the value and its reason list into an AppConfidenceScore and logs both. Title and
 * redirect-origin decisions are delegated to DiscoveredAppTitleHeuristics and LocalAppIdentity.
 */
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using LorneRa.Core.Services.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Discovery;

public sealed class AppConfidenceScorer : IAppConfidenceScorer
{
    private readonly ILogger<AppConfidenceScorer> _logger;

    public AppConfidenceScorer()
        : this(NullLogger<AppConfidenceScorer>.Instance)
    {
    }

    public AppConfidenceScorer(ILogger<AppConfidenceScorer> logger)
    {
        _logger = logger;
    }

    public AppConfidenceScore Score(HttpProbeResult probe)
    {
        // CalculateScore fills this list; every return path in it adds one entry before returning.
        var reasons = new List<string>();
        var score = CalculateScore(probe, reasons);

        _logger.LogDebug(
            "App confidence scored score={Score} reasons={Reasons}",
            score,
            string.Join(",", reasons));

        return new AppConfidenceScore
        {
            Value = score,
            Reasons = reasons
        };
    }

    /// <summary>
    /// Rule order decides the result. For example, a 401 carrying a Swagger signal scores 95 from
    /// the earlier rule instead of 80 from the authentication branch.
    /// </summary>
    private static int CalculateScore(HttpProbeResult probe, List<string> reasons)
    {
        if (!probe.IsHttp || !probe.IsShareable)
        {
            reasons.Add("NotHttpOrNotShareable");
            return 0;
        }

        // Checked before any signal rule, so the proxy's own default page scores 0 even if it
        // carries framework signals.
        if (IsLorneRaProxyDefaultPage(probe))
        {
            reasons.Add("ProxyDefaultPage");
            return 0;
        }

        if (HasSignal(probe, "OpenApi", "Swagger"))
        {
            reasons.Add("OpenApiOrSwagger");
            return 95;
        }

        if (HasStrongFrameworkSignal(probe))
        {
            reasons.Add("FrameworkSignal");
            // A framework signal with a meaningful title scores 90; without a meaningful title it
            // scores 85.
            return DiscoveredAppTitleHeuristics.HasMeaningfulTitle(probe.Title) ? 90 : 85;
        }

        // Redirect rules run before the status branches. A local redirect with a meaningful title
        // or an HTTPS target scores 85, and the remaining redirects are scored further down.
        if (IsLocalRedirectWithMeaningfulTitle(probe))
        {
            reasons.Add("LocalRedirectWithTitle");
            return 85;
        }

        if (IsLocalHttpsRedirect(probe))
        {
            reasons.Add("LocalHttpsRedirect");
            return 85;
        }

        // This branch always returns. Statuses such as 405 or 422 skip it and end at 10 unless
        // IsRedirect is set.
        if (probe.StatusCode is 401 or 403)
        {
            if (HasStrongAuthenticatedSignal(probe))
            {
                reasons.Add("AuthenticatedLocalService");
                return 80;
            }

            reasons.Add("AuthenticatedButWeakSignal");
            return 45;
        }

        // A 2xx that matches none of the four checks falls through. For example, a 200 with an
        // empty plain-text body ends at "WeakOrNoSignal" with 10.
        if (probe.StatusCode is >= 200 and <= 299)
        {
            if (HasSuccessfulStructuredApiContent(probe))
            {
                reasons.Add("SuccessfulStructuredApiContent");
                return 80;
            }

            // Placed ahead of the HTML documentation check, so a titled Swagger UI page scores 85,
            // not 80.
            if (HasMeaningfulHtmlTitle(probe))
            {
                reasons.Add("SuccessfulHtmlTitle");
                return 85;
            }

            if (IsHtmlResponse(probe) && HasSignal(probe, "OpenApi", "Swagger", "FastApi"))
            {
                reasons.Add("HtmlApiDocumentation");
                return 80;
            }

            if (IsHtmlResponse(probe))
            {
                reasons.Add("SuccessfulHtml");
                return 55;
            }
        }

        if (probe.IsRedirect)
        {
            reasons.Add(IsLocalRedirect(probe) ? "LocalRedirect" : "Redirect");
            // Redirects reaching this point have no meaningful title and no local HTTPS target. A
            // local target scores 70 and any other target scores 55.
            return IsLocalRedirect(probe) ? 70 : 55;
        }

        // A 404 counts only when the headers show a real server answered: a Server header, a
        // WWW-Authenticate header, any "X-" header, or an AspNet signal.
        if (probe.StatusCode is 404 && HasUsefulHeaderSignal(probe))
        {
            reasons.Add("RespondingServerNotFound");
            return 35;
        }

        reasons.Add("WeakOrNoSignal");
        return 10;
    }

    private static bool HasStrongFrameworkSignal(HttpProbeResult probe)
    {
        return HasSignal(
            probe,
            "Blazor",
            "Vite",
            "NextJs",
            "Angular",
            "React",
            "Vue",
            "AspNetCoreDevelopment",
            "AspNetDevelopmentServer",
            "IisExpressDevelopment");
    }

    private static bool HasSignal(HttpProbeResult probe, params string[] signals)
    {
        return signals.Any(signal => probe.Signals.Contains(signal, StringComparer.OrdinalIgnoreCase));
    }

    private static bool HasMeaningfulHtmlTitle(HttpProbeResult probe)
    {
        return IsHtmlResponse(probe)
               && DiscoveredAppTitleHeuristics.HasMeaningfulTitle(probe.Title);
    }

    private static bool HasSuccessfulStructuredApiContent(HttpProbeResult probe)
    {
        return HasBodyContent(probe)
               && IsApiLikeContentType(probe.ContentType);
    }

    private static bool HasStrongAuthenticatedSignal(HttpProbeResult probe)
    {
        return HasWwwAuthenticateHeader(probe)
               || IsApiLikeContentType(probe.ContentType)
               || HasSignal(probe, "Json", "OpenApi", "Swagger", "FastApi", "AspNet");
    }

    private static bool HasWwwAuthenticateHeader(HttpProbeResult probe)
    {
        return probe.Headers.ContainsKey("WWW-Authenticate");
    }

    private static bool HasUsefulHeaderSignal(HttpProbeResult probe)
    {
        return probe.Headers.ContainsKey("Server")
               || probe.Headers.ContainsKey("WWW-Authenticate")
               || probe.Headers.Keys.Any(key => key.StartsWith("X-", StringComparison.OrdinalIgnoreCase))
               || HasSignal(probe, "AspNet");
    }

    private static bool IsLocalHttpsRedirect(HttpProbeResult probe)
    {
        // The null-forgiving operator relies on uri being set whenever the call returns true.
        return TryGetLocalRedirectOrigin(probe, out var uri)
               && uri!.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLocalRedirect(HttpProbeResult probe)
    {
        return TryGetLocalRedirectOrigin(probe, out _);
    }

    private static bool IsLocalRedirectWithMeaningfulTitle(HttpProbeResult probe)
    {
        return IsLocalRedirect(probe)
               && DiscoveredAppTitleHeuristics.HasMeaningfulTitle(probe.Title);
    }

    private static bool TryGetLocalRedirectOrigin(HttpProbeResult probe, out Uri? uri)
    {
        // Non-redirect probes never count as local redirects, even if RedirectLocation is
        // populated.
        if (!probe.IsRedirect)
        {
            uri = null;
            return false;
        }

        return LocalAppIdentity.TryGetLocalHttpRedirectOrigin(probe.RedirectLocation, probe.ShareUrl, out uri);
    }

    private static bool IsApiLikeContentType(string? contentType)
    {
        // This check is looser than ApiProbeClassifier's list: any content type containing "json",
        // "xml" or "yaml" passes, such as "application/vnd.api+json".
        return contentType is not null
               && (contentType.Contains("json", StringComparison.OrdinalIgnoreCase)
                   || contentType.Contains("xml", StringComparison.OrdinalIgnoreCase)
                   || contentType.Contains("yaml", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasBodyContent(HttpProbeResult probe)
    {
        return !string.IsNullOrWhiteSpace(probe.BodySnippet);
    }

    private static bool IsHtmlResponse(HttpProbeResult probe)
    {
        // The HasHtml flag alone is enough, so an HTML body served with a mislabeled content type
        // still counts.
        return probe.HasHtml || probe.ContentType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsLorneRaProxyDefaultPage(HttpProbeResult probe)
    {
        // A null BodySnippet yields false through the "== true" comparison.
        return probe.BodySnippet?.Contains(ProxyLocalResponseWriter.DefaultPageMarker, StringComparison.OrdinalIgnoreCase) == true;
    }
}
