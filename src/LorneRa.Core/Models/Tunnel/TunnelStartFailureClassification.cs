namespace LorneRa.Core.Models.Tunnel;

public sealed class TunnelStartFailureClassification
{
    public TunnelStartFailureReason Reason { get; init; }

    /// <summary>
    /// Cloudflare's own error code, for example "1015".
    /// </summary>
    public string? CloudflareErrorCode { get; init; }

    public int? HttpStatusCode { get; init; }

    public string? HttpStatusText { get; init; }

    public static TunnelStartFailureClassification FromReason(TunnelStartFailureReason reason) =>
        new() { Reason = reason };
}
