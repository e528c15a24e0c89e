/*
 * Records app usage and successful link starts, then shows a review prompt when eligible.
 */
namespace LorneRa.App.Interfaces.Reviews;

public interface IReviewPromptService
{
    void RecordAppUsage();
    void RecordSuccessfulPublicLinkStart();
    void ShowPromptIfEligible();
}
