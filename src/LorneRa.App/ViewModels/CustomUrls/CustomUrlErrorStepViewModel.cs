/*
 * Error step whose action is labelled "Retry" and that can always continue, holding a cleaned-up
 * error message.
 */
namespace LorneRa.App.ViewModels.CustomUrls;

public sealed class CustomUrlErrorStepViewModel : CustomUrlStepViewModel
{
    public CustomUrlErrorStepViewModel(string title, string message)
        : base(title, "You can retry or close this setup.", "Retry")
    {
        // Blank or null messages fall back to generic text; others are trimmed.
        ErrorMessage = string.IsNullOrWhiteSpace(message)
            ? "Something went wrong."
            : message.Trim();
    }

    public string ErrorMessage { get; }

    public override bool CanContinue => true;
}
