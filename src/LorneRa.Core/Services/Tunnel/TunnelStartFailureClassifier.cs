/*
 * Turns a failed tunnel start (exception, captured output, exit code) into a failure reason, plus
 * any Cloudflare error code and HTTP status found in the text. Classify tries its checks in a
 * fixed priority order and returns on the first hit. Typed exceptions come first, then text
 * patterns over one string built from the exception and the output. The private helpers are pure
 * string and regex tests over that string, so moving a branch changes which reason wins when
 * several apply.
 */
using System.Text.RegularExpressions;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

public sealed class TunnelStartFailureClassifier : ITunnelStartFailureClassifier
{
    /// <summary>
    /// Captures the token after "error code:", so "error code: 1015" yields "1015"; only the first
    /// match in the text is used.
    /// </summary>
    private static readonly Regex CloudflareErrorCodeExpression = new(
        @"\berror\s+code:\s*(?<code>[A-Za-z0-9_-]+)\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches status_code="429 Too Many Requests", giving code 429 and text "Too Many Requests";
    /// the text part is optional, so status_code="502" gives 502 with no text.
    /// </summary>
    private static readonly Regex QuotedStatusCodeExpression = new(
        @"status_code\s*=\s*""(?<code>\d{3})(?:\s+(?<text>[^""]+))?""",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Looser fallback used when the quoted form is absent. Both alternatives fill the same "code"
    /// group, and up to 12 non-digit characters may sit between the keyword and the number, as in
    /// "status: 503".
    /// </summary>
    private static readonly Regex StatusCodeExpression = new(
        @"(?:http\s*)?status(?:\s*code)?\D{0,12}(?<code>\d{3})\b|http\D{0,12}(?<code>\d{3})\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Detects 429 in the same loose shapes as the fallback status pattern, or as the phrase "429
    /// too many requests", without parsing a number.
    /// </summary>
    private static readonly Regex Http429Expression = new(
        @"(?:http\s*)?status(?:\s*code)?\D{0,12}429\b|http\D{0,12}429\b|\b429\s+too\s+many\s+requests\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public TunnelStartFailureClassification Classify(
        TunnelStartFailure failure)
    {
        // A typed rate-limit exception wins outright, whatever the text says.
        if (failure.Exception
            is CloudflareRateLimitException)
        {
            return TunnelStartFailureClassification.FromReason(
                TunnelStartFailureReason
                    .CloudflareRateLimited);
        }

        // An exception that already carries a known reason keeps its own classification; one with
        // Unknown falls through to the text heuristics.
        if (failure.Exception
                is TunnelStartException startException
            && startException.Reason
                != TunnelStartFailureReason.Unknown)
        {
            return startException.Classification;
        }

        // Code and status are extracted once up front, so both Cloudflare branches below can
        // attach them to their result.
        var text = CombineFailureText(failure);
        var cloudflareErrorCode =
            ExtractCloudflareErrorCode(
                text);
        var (httpStatusCode, httpStatusText) =
            ExtractHttpStatus(text);

        // Checked before the service-error branch, so text with both a 429 and quick-tunnel
        // wording is reported as rate limiting.
        if (ContainsCloudflareRateLimit(text))
        {
            return new TunnelStartFailureClassification
            {
                Reason =
                    TunnelStartFailureReason
                        .CloudflareRateLimited,
                CloudflareErrorCode =
                    cloudflareErrorCode,
                HttpStatusCode =
                    httpStatusCode,
                HttpStatusText =
                    httpStatusText
            };
        }

        // True only when the text names a quick tunnel and the parsed status is 5xx.
        if (ContainsCloudflareServiceError(
            text,
            httpStatusCode))
        {
            return new TunnelStartFailureClassification
            {
                Reason =
                    TunnelStartFailureReason
                        .CloudflareServiceError,
                CloudflareErrorCode =
                    cloudflareErrorCode,
                HttpStatusCode =
                    httpStatusCode,
                HttpStatusText =
                    httpStatusText
            };
        }

        // Runs after the text checks, so a missing-file or Win32 exception whose text matches a
        // rate limit or service error is classified by that text instead.
        if (failure.Exception
                is FileNotFoundException
            or System.ComponentModel.Win32Exception)
        {
            return TunnelStartFailureClassification
                .FromReason(
                    TunnelStartFailureReason
                        .CloudflaredMissing);
        }

        // DNS is tested before general network failure, and the bare "dns" test also hits that
        // sequence inside longer words.
        if (ContainsDnsFailure(text))
        {
            return TunnelStartFailureClassification
                .FromReason(
                    TunnelStartFailureReason
                        .DnsFailed);
        }

        if (ContainsNetworkFailure(text))
        {
            return TunnelStartFailureClassification
                .FromReason(
                    TunnelStartFailureReason
                        .NetworkUnavailable);
        }

        // Any exit code counts here, including 0, as long as it is present.
        if (failure.ExitCode != null ||
            failure.Exception != null)
        {
            return TunnelStartFailureClassification
                .FromReason(
                    TunnelStartFailureReason
                        .ProcessFailed);
        }

        // Reached only with no exception, no exit code and no matching text.
        return TunnelStartFailureClassification
            .FromReason(
                TunnelStartFailureReason.Unknown);
    }

    private static bool ContainsCloudflareRateLimit(
        string text)
    {
        return text.Contains(
                "too many requests",
                StringComparison.OrdinalIgnoreCase)
            || Http429Expression.IsMatch(text);
    }

    private static bool ContainsCloudflareServiceError(
        string text,
        int? httpStatusCode)
    {
        if (!IsCloudflareQuickTunnelText(text))
        {
            return false;
        }

        // 503 gives true; 429, 200 or a null status give false.
        return httpStatusCode is >= 500
            and <= 599;
    }

    private static bool IsCloudflareQuickTunnelText(
        string text)
    {
        return text.Contains(
                "QuickTunnel",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "quick Tunnel",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "trycloudflare.com",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "Cloudflare Tunnel",
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsDnsFailure(
        string text)
    {
        return text.Contains(
                "no such host",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "name resolution",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "could not resolve",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "dns",
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsNetworkFailure(
        string text)
    {
        return text.Contains(
                "network is unreachable",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "no internet",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "connection timed out",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains(
                "connection refused",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exception text comes first and output second, joined by a newline; whitespace-only output is
    /// dropped so it adds no trailing line.
    /// </summary>
    private static string CombineFailureText(
        TunnelStartFailure failure)
    {
        if (failure.Exception == null)
        {
            return failure.Output;
        }

        return string.IsNullOrWhiteSpace(
            failure.Output)
            ? failure.Exception.ToString()
            : $"{failure.Exception}{Environment.NewLine}{failure.Output}";
    }

    private static string? ExtractCloudflareErrorCode(
        string text)
    {
        var match = CloudflareErrorCodeExpression.Match(
            text);
        return match.Success
            ? match.Groups["code"].Value
            : null;
    }

    /// <summary>
    /// The quoted form is preferred because it can also give a status text; the fallback pattern
    /// only yields a code.
    /// </summary>
    private static (int? HttpStatusCode, string? HttpStatusText) ExtractHttpStatus(
        string text)
    {
        var match = QuotedStatusCodeExpression.Match(
            text);
        if (match.Success &&
            int.TryParse(
                match.Groups["code"].Value,
                out var quotedStatusCode))
        {
            // A text group that is present but trims to empty is returned as null.
            var quotedStatusText = match.Groups["text"].Success
                ? match.Groups["text"].Value.Trim()
                : null;
            return (
                quotedStatusCode,
                string.IsNullOrWhiteSpace(quotedStatusText)
                    ? null
                    : quotedStatusText);
        }

        match = StatusCodeExpression.Match(
            text);
        if (match.Success &&
            int.TryParse(
                match.Groups["code"].Value,
                out var statusCode))
        {
            return (statusCode, null);
        }

        return (null, null);
    }
}
