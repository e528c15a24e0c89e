/*
 * Loads and saves review prompt state synchronously.
 */
using LorneRa.App.Models.Reviews;

namespace LorneRa.App.Interfaces.Reviews;

public interface IReviewPromptStateStore
{
    ReviewPromptState Load();
    void Save(ReviewPromptState state);
}
