/*
 * Checks how the classifier maps a failed tunnel start to a reason, using the captured cloudflared
 * output, exit code and exception. For rate limits and service errors it also reads the Cloudflare
 * error code and HTTP status from the text. Rules are tried in order: some exceptions decide
 * before the text is read, others only after it.
 */
using System.ComponentModel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class TunnelStartFailureClassifierTests
{
    private readonly TunnelStartFailureClassifier _classifier = new();

    /// <summary>
    /// In the first row the code 1015 and the 429 with its text are both read from the same line,
    /// the status from inside the quoted status_code.
    /// </summary>
    [Theory]
    [InlineData("ERR Error unmarshaling QuickTunnel response: error code: 1015 status_code=\"429 Too Many Requests\"", TunnelStartFailureReason.CloudflareRateLimited, "1015", 429, "Too Many Requests")]
    [InlineData("failed to request quick Tunnel: status_code=\"503 Service Unavailable\"", TunnelStartFailureReason.CloudflareServiceError, null, 503, "Service Unavailable")]
    // A 5xx without quick-tunnel text is no service error, and "lookup ... no such host" is DNS.
    [InlineData("HTTP status 502 from lookup api.example.test: no such host", TunnelStartFailureReason.DnsFailed, null, null, null)]
    [InlineData("dial tcp: connection refused", TunnelStartFailureReason.NetworkUnavailable, null, null, null)]
    [InlineData("exited with an unknown complaint", TunnelStartFailureReason.ProcessFailed, null, null, null)]
    public void Output_is_classified_by_the_first_matching_rule(
        string output,
        TunnelStartFailureReason reason,
        string? errorCode,
        int? statusCode,
        string? statusText)
    {
        // Every row uses exit code 1, so only the output decides the reason.
        var classification = _classifier.Classify(new TunnelStartFailure { Output = output, ExitCode = 1 });

        Assert.Equal(reason, classification.Reason);
        // The error code and status fields are compared only for the two Cloudflare reasons.
        if (reason is TunnelStartFailureReason.CloudflareRateLimited or TunnelStartFailureReason.CloudflareServiceError)
        {
            Assert.Equal(errorCode, classification.CloudflareErrorCode);
            Assert.Equal(statusCode, classification.HttpStatusCode);
            Assert.Equal(statusText, classification.HttpStatusText);
        }
    }

    [Fact]
    public void Exceptions_decide_before_or_after_the_text_as_the_rules_say()
    {
        // A missing binary is reported as such unless the text shows a rate limit.
        Assert.Equal(
            TunnelStartFailureReason.CloudflaredMissing,
            _classifier.Classify(new TunnelStartFailure { Exception = new Win32Exception(2, "cannot start") }).Reason);
        // A Win32Exception with native error 2 counts as a missing binary. Here the 429 text
        // outranks the FileNotFoundException.
        Assert.Equal(
            TunnelStartFailureReason.CloudflareRateLimited,
            _classifier.Classify(new TunnelStartFailure { Exception = new FileNotFoundException("x"), Output = "429 Too Many Requests" }).Reason);

        // A typed exception with a known reason is trusted; an Unknown one falls through to the text.
        var typed = TunnelStartFailureClassification.FromReason(TunnelStartFailureReason.DnsFailed);
        // The exception's own classification object is returned as is, and the "connection
        // refused" output is ignored.
        Assert.Same(typed, _classifier.Classify(new TunnelStartFailure { Exception = new TunnelStartException(typed, "x"), Output = "connection refused" }));
        var unknown = new TunnelStartException(TunnelStartFailureClassification.FromReason(TunnelStartFailureReason.Unknown), "connection refused");
        // With no Output, the Unknown exception's message is the text that gets classified.
        Assert.Equal(TunnelStartFailureReason.NetworkUnavailable, _classifier.Classify(new TunnelStartFailure { Exception = unknown }).Reason);

        // A failure with no output, exit code or exception matches no rule and stays Unknown.
        Assert.Equal(TunnelStartFailureReason.Unknown, _classifier.Classify(new TunnelStartFailure()).Reason);
    }
}
