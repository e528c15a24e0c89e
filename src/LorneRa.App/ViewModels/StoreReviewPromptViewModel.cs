using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Services.Reviews;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The store-review sheet: rate now, ask later, or never ask again.
/// </summary>
public sealed partial class StoreReviewPromptViewModel : ViewModelBase
{
    private readonly ReviewPromptCoordinator _coordinator;

    [ObservableProperty]
    private bool _isVisible;

    public StoreReviewPromptViewModel(ReviewPromptCoordinator coordinator)
    {
        _coordinator = coordinator;
        OpenInfoLinkCommand = new AsyncRelayCommand(RateAsync);
        DismissCommand = new RelayCommand(Hide);
        DismissForeverCommand = new RelayCommand(DismissForever);
    }

    public string Title => "Enjoying LorneRa?";

    public string Message => "If LorneRa saves you time, a short rating helps other developers find it.";

    public string PrimaryActionLabel => "Rate LorneRa";

    /// <summary>
    /// Rates the app: the store's own review dialog where there is one, else the store page.
    /// </summary>
    public IAsyncRelayCommand OpenInfoLinkCommand { get; }

    /// <summary>
    /// "Later": the policy asks again after its waiting time.
    /// </summary>
    public IRelayCommand DismissCommand { get; }

    public IRelayCommand DismissForeverCommand { get; }

    public void Show()
    {
        IsVisible = true;
    }

    private void Hide()
    {
        IsVisible = false;
    }

    private void DismissForever()
    {
        _coordinator.DismissForever();
        Hide();
    }

    private async Task RateAsync()
    {
        Hide();
        try
        {
            await _coordinator.RateAsync();
        }
        catch
        {
            // The sheet is already closed; a failed browser or store launch shows nothing more.
        }
    }
}
