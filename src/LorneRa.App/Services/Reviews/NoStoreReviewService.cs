using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Models.Reviews;

namespace LorneRa.App.Services.Reviews;

/// <summary>
/// Used where no store review API is available: it answers that no review can be asked and never
/// opens a store.
/// </summary>
public sealed class NoStoreReviewService : IStoreReviewService
{
    public bool CanRequestReview => false;

    public Task<StoreReviewResult> RequestReviewAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(StoreReviewResult.NotSupported);
    }
}
