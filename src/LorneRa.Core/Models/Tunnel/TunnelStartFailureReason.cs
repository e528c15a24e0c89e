/*
 * Why a tunnel start failed; None marks no failure.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum TunnelStartFailureReason
{
    None,
    CloudflareRateLimited,
    CloudflareServiceError,
    CloudflaredMissing,
    NetworkUnavailable,
    DnsFailed,
    ProcessFailed,
    Unknown
}
