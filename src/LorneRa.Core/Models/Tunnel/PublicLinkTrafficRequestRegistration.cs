namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// The previous values let a recorded request be rolled back out of recent activity.
/// </summary>
public sealed record PublicLinkTrafficRequestRegistration(
    int Port,
    string VisitorKey,
    long Sequence,
    bool TracksRecentActivity,
    DateTimeOffset? PreviousLastSeenUtc,
    long? PreviousSequence);
