using LorneRa.App.Interfaces.Host;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.Host.UI;

/// <summary>
/// Quits at once when no link is live; otherwise asks on the quit sheet first.
/// </summary>
public sealed class ShutdownConfirmationService : IShutdownConfirmationService
{
    private readonly ShutdownConfirmationViewModel _viewModel;

    public ShutdownConfirmationService(ShutdownConfirmationViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public Task<bool> ConfirmShutdownAsync(int liveAppCount)
    {
        return liveAppCount <= 0
            ? Task.FromResult(true)
            : _viewModel.ConfirmAsync(liveAppCount);
    }
}
