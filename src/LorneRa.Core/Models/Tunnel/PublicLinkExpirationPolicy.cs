namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// When a public link ends: never, at the end of the local day, or after Duration. ForDuration does
/// not check the duration; PublicLinkExpirationLimits does where a schedule is made.
/// </summary>
public sealed record PublicLinkExpirationPolicy
{
    public static PublicLinkExpirationPolicy None { get; } = new(PublicLinkExpirationKind.None, null);

    public static PublicLinkExpirationPolicy UntilEndOfToday { get; } = new(PublicLinkExpirationKind.EndOfToday, null);

    private PublicLinkExpirationPolicy(PublicLinkExpirationKind kind, TimeSpan? duration)
    {
        Kind = kind;
        Duration = duration;
    }

    public PublicLinkExpirationKind Kind { get; }

    /// <summary>
    /// Set only for the Duration kind.
    /// </summary>
    public TimeSpan? Duration { get; }

    public static PublicLinkExpirationPolicy ForDuration(TimeSpan duration) =>
        new(PublicLinkExpirationKind.Duration, duration);
}
