using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the three-link limit sheet on the UI thread.
/// </summary>
public sealed class TunnelLimitInfoService : ITunnelLimitInfoService
{
    private readonly TunnelLimitInfoViewModel _viewModel;
    private readonly IUiDispatcher _uiDispatcher;

    public TunnelLimitInfoService(TunnelLimitInfoViewModel viewModel, IUiDispatcher uiDispatcher)
    {
        _viewModel = viewModel;
        _uiDispatcher = uiDispatcher;
    }

    public void Show()
    {
        // The method group becomes the posted action, so Show returns at once and the sheet opens
        // later on the UI thread.
        _uiDispatcher.Post(_viewModel.Show);
    }
}
