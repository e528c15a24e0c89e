namespace LorneRa.App.Models.Reviews;

/// <summary>
/// What the review prompt remembers between runs: how much the app was used, when the prompt was
/// last shown, and whether the user already rated or asked not to be asked again.
/// </summary>
public sealed record ReviewPromptState
{
    public int AppUsageCount { get; init; }

    public int SuccessfulPublicLinkStartCount { get; init; }

    public DateTimeOffset? FirstUsedAt { get; init; }

    public DateTimeOffset? LastPromptedAt { get; init; }

    public bool HasRated { get; init; }

    public bool IsDismissedForever { get; init; }
}
