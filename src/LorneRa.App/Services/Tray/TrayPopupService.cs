/*
 * Shows, hides and toggles the tray popup window and wires it to the main view model. Show bumps a
 * request version and loads the placement and edge offset from preferences without awaiting on the
 * UI thread. It then posts the positioning back to the UI thread, where it is skipped if a later
 * Show or Hide has changed the version. Closing the window is cancelled and turned into Hide, so
 * the same window is reused. The view model gets Hide plus close and exit actions that do nothing
 * until SetCloseApplication replaces them.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Interfaces.Tray;
using LorneRa.App.Models.Preferences;
using LorneRa.App.ViewModels;
using LorneRa.App.Views;

namespace LorneRa.App.Services.Tray;

public sealed class TrayPopupService : ITrayPopupService
{
    private readonly Window _window;
    private readonly ITrayWindowPlacementStrategy _placementStrategy;
    private readonly IAppUserPreferenceService _preferences;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Every Show and every Hide increments this value. A pending show is applied only if it still
    /// holds the latest value.
    /// </summary>
    private int _showRequestVersion;

    public TrayPopupService(
        MainWindow window,
        MainViewModel viewModel,
        ITrayWindowPlacementStrategy placementStrategy,
        IAppUserPreferenceService preferences)
    {
        _window = window;
        _viewModel = viewModel;
        _placementStrategy = placementStrategy;
        _preferences = preferences;
        _viewModel.SetShellActions(
            Hide,
            _ => Task.CompletedTask,
            () => Task.CompletedTask);
        _viewModel.WindowPosition.SetApplyAction((placement, edgeOffsetDip) =>
        {
            ApplyPlacement(placement, edgeOffsetDip);
        });
        _window.DataContext = _viewModel;
        _window.Closing += (_, args) =>
        {
            args.Cancel = true;
            Hide();
        };
    }

    public int LiveAppCount => _viewModel.LiveAppCount;

    public void Hide()
    {
        // Bumping the version invalidates any show still loading preferences, so that show cannot
        // reposition or reactivate the hidden window.
        Interlocked.Increment(ref _showRequestVersion);
        _placementStrategy.CancelPendingPlacement();
        _window.Topmost = false;
        _window.Hide();
    }

    public void Show()
    {
        int showRequestVersion = Interlocked.Increment(ref _showRequestVersion);
        _placementStrategy.CancelPendingPlacement();
        _ = ShowAsync(showRequestVersion);
        // The view model is started right away, without waiting for the window to be placed.
        _viewModel.StartAsync();
    }

    public void Toggle()
    {
        if (_window.IsVisible)
        {
            Hide();
            return;
        }

        Show();
    }

    public void SetCloseApplication(Func<int, Task> closeApplication)
    {
        // With only one delegate given, exiting means calling the close delegate with argument 0.
        SetCloseApplication(closeApplication, () => closeApplication(0));
    }

    public void SetCloseApplication(Func<int, Task> closeApplication, Func<Task> exitApplication)
    {
        _viewModel.SetShellActions(Hide, closeApplication, exitApplication);
    }

    private async Task ShowAsync(int showRequestVersion)
    {
        (TrayWindowPlacement placement, double edgeOffsetDip) = await LoadPlacementAsync().ConfigureAwait(false);

        Dispatcher.UIThread.Post(() =>
        {
            // Example: Show takes version 1, then Hide makes it 2 before preferences load, so this
            // post sees 1 != 2 and does nothing.
            if (showRequestVersion != Volatile.Read(ref _showRequestVersion))
                return;

            _window.Topmost = true;
            _viewModel.SetWindowPlacement(placement);
            _placementStrategy.Show(_window, placement, edgeOffsetDip);
            _window.Activate();
        });
    }

    private async Task<(TrayWindowPlacement Placement, double EdgeOffsetDip)> LoadPlacementAsync()
    {
        TrayWindowPlacement placement = _placementStrategy.DefaultPlacement;
        // The defaults are the strategy's default placement and 24 DIP. Each preference read falls
        // back on failure independently, so one failed read does not discard the other.
        double edgeOffsetDip = 24;

        try
        {
            placement = await _preferences.GetTrayWindowPlacementAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            edgeOffsetDip = await _preferences.GetTrayWindowEdgeOffsetDipAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        return (placement, edgeOffsetDip);
    }

    /// <summary>
    /// The view model's window-position action calls this to move the window with the chosen
    /// placement and offset.
    /// </summary>
    private void ApplyPlacement(TrayWindowPlacement placement, double edgeOffsetDip)
    {
        _viewModel.SetWindowPlacement(placement);
        _placementStrategy.ApplyVisiblePlacement(_window, placement, edgeOffsetDip);
    }
}
