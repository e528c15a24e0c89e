using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Reads the page title and framework, documentation and server signals from a raw probe. The
/// signal names are the ones AppConfidenceScorer and ApiProbeClassifier look for. The fingerprint
/// identifies an app by its meaningful title and framework signals, not by port or scheme, so an
/// app that restarts on another port keeps it; probes without a meaningful title get none.
/// </summary>
public sealed partial class HttpProbeFingerprintService : IHttpProbeFingerprintService
{
    private static readonly (string Signal, string[] BodyMarkers)[] BodySignals =
    [
        ("OpenApi", ["\"openapi\""]),
        ("Swagger", ["swagger-ui", "\"swagger\""]),
        ("FastApi", ["fastapi"]),
        ("Blazor", ["_framework/blazor."]),
        ("Vite", ["/@vite/client"]),
        ("NextJs", ["__NEXT_DATA__", "/_next/"]),
        ("Angular", ["ng-version", "<app-root"]),
        ("React", ["react-refresh", "data-reactroot"]),
        ("Vue", ["data-v-app", "__vue"]),
        ("AspNetCoreDevelopment", ["aspnetcore-browser-refresh.js", "_vs/browserLink"])
    ];

    private static readonly string[] FrameworkSignals =
        ["Blazor", "Vite", "NextJs", "Angular", "React", "Vue", "FastApi"];

    public void Apply(HttpProbeResult probe)
    {
        var body = probe.BodySnippet ?? string.Empty;
        probe.HasHtml = probe.ContentType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true
                        || body.Contains("<html", StringComparison.OrdinalIgnoreCase)
                        || body.TrimStart().StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase);
        probe.Title = ReadTitle(body);
        probe.Signals = ReadSignals(probe, body);
        probe.Fingerprint = DiscoveredAppTitleHeuristics.HasMeaningfulTitle(probe.Title)
            ? CreateFingerprint(probe.Title!, probe.Signals)
            : null;
    }

    private static string? ReadTitle(string body)
    {
        var match = TitleElement().Match(body);
        if (!match.Success)
        {
            return null;
        }

        var title = Whitespace().Replace(WebUtility.HtmlDecode(match.Groups[1].Value), " ").Trim();
        return title.Length == 0 ? null : title;
    }

    private static List<string> ReadSignals(HttpProbeResult probe, string body)
    {
        var signals = BodySignals
            .Where(entry => entry.BodyMarkers.Any(marker => body.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Select(entry => entry.Signal)
            .ToList();

        var trimmedBody = body.TrimStart();
        if (probe.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true
            && (trimmedBody.StartsWith('{') || trimmedBody.StartsWith('[')))
        {
            signals.Add("Json");
        }

        var server = probe.Headers.GetValueOrDefault("Server") ?? string.Empty;
        var poweredBy = probe.Headers.GetValueOrDefault("X-Powered-By") ?? string.Empty;
        if (server.Contains("Kestrel", StringComparison.OrdinalIgnoreCase)
            || poweredBy.Contains("ASP.NET", StringComparison.OrdinalIgnoreCase)
            || probe.Headers.ContainsKey("X-AspNet-Version"))
        {
            signals.Add("AspNet");
        }

        if (poweredBy.Contains("Next.js", StringComparison.OrdinalIgnoreCase) && !signals.Contains("NextJs"))
        {
            signals.Add("NextJs");
        }

        if (server.Contains("ASP.NET Development Server", StringComparison.OrdinalIgnoreCase))
        {
            signals.Add("AspNetDevelopmentServer");
        }

        // IIS Express adds X-SourceFiles only for local development requests.
        if (probe.Headers.ContainsKey("X-SourceFiles"))
        {
            signals.Add("IisExpressDevelopment");
        }

        return signals;
    }

    private static string CreateFingerprint(string title, IReadOnlyCollection<string> signals)
    {
        var identity = title.ToLowerInvariant() + "|" + string.Join(",", signals.Intersect(FrameworkSignals).Order(StringComparer.Ordinal));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..16];
    }

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleElement();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
