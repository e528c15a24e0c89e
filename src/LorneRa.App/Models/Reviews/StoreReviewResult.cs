namespace LorneRa.App.Models.Reviews;

/// <summary>
/// Outcome of asking the platform store for an in-app review.
/// </summary>
public enum StoreReviewResult
{
    Succeeded,
    NotSupported,
    Failed
}
