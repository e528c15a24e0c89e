/*
 * Carries what one HTTP probe found, from status, headers and page details to a confidence score
 * and matched signals; every property is settable, so the result can be filled in as the probe
 * proceeds.
 */
namespace LorneRa.Core.Models.Discovery;

public sealed class HttpProbeResult
{
    public bool IsHttp { get; set; }

    public bool IsShareable { get; set; }

    public bool HasHtml { get; set; }

    public bool IsRedirect { get; set; }

    public int? StatusCode { get; set; }

    public string? Scheme { get; set; }

    public string? Title { get; set; }

    public string? ContentType { get; set; }

    public string? BodySnippet { get; set; }

    /// <summary>
    /// The default dictionary matches header names without regard to case; a dictionary assigned
    /// later keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Fingerprint { get; set; }

    public string? RedirectLocation { get; set; }

    public string? ShareUrl { get; set; }

    public AppConfidenceScore Confidence { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyCollection<string> Signals { get; set; } = Array.Empty<string>();

    public bool AllowInvalidOriginCertificate { get; set; }

    public string? FailureReason { get; set; }
}
