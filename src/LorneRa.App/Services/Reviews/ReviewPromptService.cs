using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.Reviews;

/// <summary>
/// Records usage through the coordinator and shows the prompt sheet when the coordinator allows it.
/// </summary>
public sealed class ReviewPromptService : IReviewPromptService
{
    private readonly ReviewPromptCoordinator _coordinator;
    private readonly StoreReviewPromptViewModel _prompt;

    public ReviewPromptService(
        ReviewPromptCoordinator coordinator,
        StoreReviewPromptViewModel prompt)
    {
        _coordinator = coordinator;
        _prompt = prompt;
    }

    public void RecordAppUsage() => _coordinator.RecordAppUsage();

    public void RecordSuccessfulPublicLinkStart() => _coordinator.RecordSuccessfulPublicLinkStart();

    public void ShowPromptIfEligible()
    {
        if (_coordinator.TryBeginPrompt())
        {
            _prompt.Show();
        }
    }
}
