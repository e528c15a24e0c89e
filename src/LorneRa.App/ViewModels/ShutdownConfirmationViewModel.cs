using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The quit sheet shown while links are live. ConfirmAsync completes with the user's choice:
/// true for Quit, false for close.
/// </summary>
public sealed partial class ShutdownConfirmationViewModel : ViewModelBase
{
    private TaskCompletionSource<bool>? _pendingChoice;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _shutdownMessage = string.Empty;

    public ShutdownConfirmationViewModel()
    {
        ConfirmShutdownCommand = new RelayCommand(() => Complete(true));
        CancelShutdownCommand = new RelayCommand(() => Complete(false));
    }

    public IRelayCommand ConfirmShutdownCommand { get; }

    public IRelayCommand CancelShutdownCommand { get; }

    /// <summary>
    /// Shows the sheet and waits for the choice. A second call while the sheet is open shares the
    /// pending choice.
    /// </summary>
    public Task<bool> ConfirmAsync(int liveAppCount)
    {
        ShutdownMessage = liveAppCount == 1
            ? "1 app is shared on a public link. Quitting stops sharing it."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{liveAppCount} apps are shared on public links. Quitting stops sharing them.");
        _pendingChoice ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        IsVisible = true;
        return _pendingChoice.Task;
    }

    private void Complete(bool confirmed)
    {
        var pending = _pendingChoice;
        _pendingChoice = null;
        IsVisible = false;
        pending?.TrySetResult(confirmed);
    }
}
