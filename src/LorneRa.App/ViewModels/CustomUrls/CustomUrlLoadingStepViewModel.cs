/*
 * Loading step whose title and observable ProgressMessage both start from the given text;
 * ProgressMessage can be changed afterwards on its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed partial class CustomUrlLoadingStepViewModel : CustomUrlStepViewModel
{
    public CustomUrlLoadingStepViewModel(string progressMessage)
        : base(progressMessage, "One moment while LorneRa checks Cloudflare.", "Continue")
    {
        ProgressMessage = progressMessage;
    }

    [ObservableProperty]
    private string _progressMessage = string.Empty;
}
