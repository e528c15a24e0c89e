/*
 * Carries a public link URL and whether that link is password protected.
 */
namespace LorneRa.Core.Models.Tunnel;

public sealed record PublicLinkReadinessRequest
{
    public required string PublicUrl { get; init; }

    public bool IsPasswordProtected { get; init; }
}
