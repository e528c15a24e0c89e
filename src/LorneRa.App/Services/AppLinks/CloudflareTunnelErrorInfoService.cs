using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the tunnel-error sheet on the UI thread.
/// </summary>
public sealed class CloudflareTunnelErrorInfoService : ICloudflareTunnelErrorInfoService
{
    private readonly CloudflareTunnelErrorInfoViewModel _viewModel;
    private readonly IUiDispatcher _uiDispatcher;

    public CloudflareTunnelErrorInfoService(CloudflareTunnelErrorInfoViewModel viewModel, IUiDispatcher uiDispatcher)
    {
        _viewModel = viewModel;
        _uiDispatcher = uiDispatcher;
    }

    public void Show(CloudflareTunnelErrorInfoRequest request)
    {
        // Queued rather than run inline, so Show returns at once. The request is captured and
        // reaches the view model later, on the UI thread.
        _uiDispatcher.Post(() => _viewModel.Show(request));
    }
}
