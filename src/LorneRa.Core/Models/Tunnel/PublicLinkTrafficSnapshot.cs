/*
 * Holds one port's request and visitor counts as of UpdatedAtUtc.
 */
namespace LorneRa.Core.Models.Tunnel;

public sealed record PublicLinkTrafficSnapshot(
    int Port,
    long RequestCount,
    int UniqueVisitorCount,
    int ActiveVisitorCount,
    DateTimeOffset UpdatedAtUtc);
