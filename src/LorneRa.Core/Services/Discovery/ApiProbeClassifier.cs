/*
 * Decides whether an HTTP probe result looks like an API endpoint. IsApi first rejects probes that
 * are not HTTP or not shareable, then accepts only when two independent checks both pass: the
 * status code is one an API typically returns, and at least one API signal is present. API signals
 * are documentation markers, a non-blank body with JSON or structured content, or an
 * authentication-style status backed by a header, signal or content type. The class holds only a
 * logger, and the reason label is computed just for the debug log.
 */
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Discovery;

public sealed class ApiProbeClassifier : IApiProbeClassifier
{
    private readonly ILogger<ApiProbeClassifier> _logger;

    /// <summary>
    /// Matched as case-insensitive substrings, so "application/json; charset=utf-8" matches;
    /// "application/problem+json" does not contain any of these and is caught by the separate
    /// "+json" check.
    /// </summary>
    private static readonly string[] ApiContentTypes =
    [
        "application/json",
        "application/xml",
        "text/xml",
        "application/yaml",
        "text/yaml"
    ];

    /// <summary>
    /// Uses the null logger, so debug output from this instance is discarded.
    /// </summary>
    public ApiProbeClassifier()
        : this(NullLogger<ApiProbeClassifier>.Instance)
    {
    }

    public ApiProbeClassifier(ILogger<ApiProbeClassifier> logger)
    {
        _logger = logger;
    }

    public bool IsApi(HttpProbeResult probe)
    {
        if (!probe.IsHttp || !probe.IsShareable)
        {
            _logger.LogDebug(
                "API classification rejected reason=NotHttpOrNotShareable statusCode={StatusCode}",
                probe.StatusCode);
            return false;
        }

        var hasStatus = HasApiStatus(probe);
        var hasSignal = HasApiSignal(probe);
        // Both halves are required: a 200 HTML page with no signals fails the signal check, and a
        // 404 returning JSON fails the status check.
        var accepted = hasStatus && hasSignal;

        _logger.LogDebug(
            "API classification completed accepted={Accepted} reason={Reason} statusCode={StatusCode} contentType={ContentType} hasHtml={HasHtml}",
            accepted,
            accepted ? GetAcceptedReason(probe) : "NoApiSignal",
            probe.StatusCode,
            probe.ContentType,
            probe.HasHtml);

        return accepted;
    }

    private static bool HasApiStatus(HttpProbeResult probe)
    {
        // Besides 2xx, only these client errors count, since an API often answers unauthenticated
        // or malformed requests with them.
        return probe.StatusCode is >= 200 and <= 299
               || probe.StatusCode is 401 or 403 or 405 or 422;
    }

    private static bool HasApiSignal(HttpProbeResult probe)
    {
        return HasApiDocumentationSignal(probe)
               || HasStructuredApiContent(probe)
               || HasAuthenticatedApiChallenge(probe);
    }

    private static bool HasApiDocumentationSignal(HttpProbeResult probe)
    {
        return HasSignal(probe, "OpenApi", "Swagger", "FastApi");
    }

    private static bool HasStructuredApiContent(HttpProbeResult probe)
    {
        return HasBodyContent(probe)
               && (HasSignal(probe, "Json") || IsApiLikeContentType(probe.ContentType));
    }

    private static bool HasAuthenticatedApiChallenge(HttpProbeResult probe)
    {
        // Only the non-success statuses qualify here, so a 2xx probe never takes this path.
        return probe.StatusCode is 401 or 403 or 405 or 422
               && (probe.Headers.ContainsKey("WWW-Authenticate")
                   || HasSignal(probe, "OpenApi", "Swagger", "FastApi", "Json")
                   || IsApiLikeContentType(probe.ContentType));
    }

    private static bool HasSignal(HttpProbeResult probe, params string[] signals)
    {
        // Signal names compare case-insensitively, so a recorded "swagger" matches "Swagger".
        return signals.Any(signal =>
            probe.Signals.Contains(signal, StringComparer.OrdinalIgnoreCase));
    }

    private static bool HasBodyContent(HttpProbeResult probe)
    {
        return !string.IsNullOrWhiteSpace(probe.BodySnippet);
    }

    private static bool IsApiLikeContentType(string? contentType)
    {
        return contentType is not null
               && (ApiContentTypes.Any(type => contentType.Contains(type, StringComparison.OrdinalIgnoreCase))
                   || contentType.Contains("+json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first matching check sets the label, so a JSON content type with a Swagger signal logs
    /// "JsonApiLikeContent". The JSON test here accepts any content type containing "json", which
    /// is broader than IsApiLikeContentType.
    /// </summary>
    private static string GetAcceptedReason(HttpProbeResult probe)
    {
        if (probe.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "JsonApiLikeContent";
        }

        if (HasApiDocumentationSignal(probe))
        {
            return "ApiDocumentation";
        }

        if (HasAuthenticatedApiChallenge(probe))
        {
            return "AuthenticatedApiChallenge";
        }

        return "StructuredApiContent";
    }
}
