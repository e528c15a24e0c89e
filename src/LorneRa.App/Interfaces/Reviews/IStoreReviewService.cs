/*
 * Requests a store review, with CanRequestReview to check before calling RequestReviewAsync.
 */
using LorneRa.App.Models.Reviews;

namespace LorneRa.App.Interfaces.Reviews;

public interface IStoreReviewService
{
    bool CanRequestReview { get; }

    Task<StoreReviewResult> RequestReviewAsync(
        CancellationToken cancellationToken);
}
