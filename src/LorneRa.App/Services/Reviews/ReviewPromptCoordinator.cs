using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Reviews;
using LorneRa.App.Models.Reviews;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.Reviews;

/// <summary>
/// Owns the review prompt state: counts usage, asks the policy whether to prompt, and carries out
/// the user's answer. The state is read once and saved after every change; a failed save keeps the
/// change in memory for this run.
/// </summary>
public sealed class ReviewPromptCoordinator
{
    private readonly IReviewPromptStateStore _stateStore;
    private readonly ReviewPromptPolicy _policy;
    private readonly IStoreReviewService _storeReviewService;
    private readonly IBrowserService _browserService;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private ReviewPromptState? _state;

    public ReviewPromptCoordinator(
        IReviewPromptStateStore stateStore,
        ReviewPromptPolicy policy,
        IStoreReviewService storeReviewService,
        IBrowserService browserService,
        TimeProvider timeProvider)
    {
        _stateStore = stateStore;
        _policy = policy;
        _storeReviewService = storeReviewService;
        _browserService = browserService;
        _timeProvider = timeProvider;
    }

    public void RecordAppUsage()
    {
        var now = _timeProvider.GetUtcNow();
        Update(state => state with
        {
            AppUsageCount = state.AppUsageCount + 1,
            FirstUsedAt = state.FirstUsedAt ?? now
        });
    }

    public void RecordSuccessfulPublicLinkStart()
    {
        Update(state => state with
        {
            SuccessfulPublicLinkStartCount = state.SuccessfulPublicLinkStartCount + 1
        });
    }

    /// <summary>
    /// Returns true when the prompt should show now. Showing counts as prompting, so "Later" waits
    /// out the policy's interval without another save.
    /// </summary>
    public bool TryBeginPrompt()
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            if (!_policy.IsEligible(GetState(), now))
            {
                return false;
            }

            SetState(GetState() with { LastPromptedAt = now });
            return true;
        }
    }

    public void DismissForever()
    {
        Update(state => state with { IsDismissedForever = true });
    }

    /// <summary>
    /// Asks the store for an in-app review when it can; otherwise, or when that fails, opens the
    /// store page in the browser. Either way the prompt does not come back.
    /// </summary>
    public async Task RateAsync()
    {
        Update(state => state with { HasRated = true });
        if (_storeReviewService.CanRequestReview
            && await _storeReviewService.RequestReviewAsync(CancellationToken.None) == StoreReviewResult.Succeeded)
        {
            return;
        }

        await _browserService.OpenAsync(AboutViewModel.MicrosoftStoreUrl);
    }

    private void Update(Func<ReviewPromptState, ReviewPromptState> change)
    {
        lock (_gate)
        {
            SetState(change(GetState()));
        }
    }

    private ReviewPromptState GetState() => _state ??= _stateStore.Load();

    private void SetState(ReviewPromptState state)
    {
        _state = state;
        try
        {
            _stateStore.Save(state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
