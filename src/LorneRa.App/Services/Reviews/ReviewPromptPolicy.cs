using LorneRa.App.Models.Reviews;

namespace LorneRa.App.Services.Reviews;

/// <summary>
/// Decides when the review prompt may show: only after real use (several launches, a few
/// successful public links, some days since the first launch), never again once the user rated
/// or chose "Don't ask", and not again within the wait after "Later".
/// </summary>
public sealed class ReviewPromptPolicy
{
    internal const int MinimumAppUsageCount = 3;
    internal const int MinimumSuccessfulPublicLinkStarts = 2;
    internal static readonly TimeSpan MinimumTimeSinceFirstUse = TimeSpan.FromDays(3);
    internal static readonly TimeSpan TimeBetweenPrompts = TimeSpan.FromDays(30);

    public bool IsEligible(ReviewPromptState state, DateTimeOffset now)
    {
        if (state.HasRated || state.IsDismissedForever)
        {
            return false;
        }

        if (state.AppUsageCount < MinimumAppUsageCount
            || state.SuccessfulPublicLinkStartCount < MinimumSuccessfulPublicLinkStarts)
        {
            return false;
        }

        if (state.FirstUsedAt is not { } firstUsedAt || now - firstUsedAt < MinimumTimeSinceFirstUse)
        {
            return false;
        }

        return state.LastPromptedAt is not { } lastPromptedAt || now - lastPromptedAt >= TimeBetweenPrompts;
    }
}
