using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.ViewModels;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the rate-limit sheet on the UI thread.
/// </summary>
public sealed class CloudflareRateLimitInfoService : ICloudflareRateLimitInfoService
{
    private readonly CloudflareRateLimitInfoViewModel _viewModel;
    private readonly IUiDispatcher _uiDispatcher;

    public CloudflareRateLimitInfoService(CloudflareRateLimitInfoViewModel viewModel, IUiDispatcher uiDispatcher)
    {
        _viewModel = viewModel;
        _uiDispatcher = uiDispatcher;
    }

    public void Show(TunnelRateLimitStatus status)
    {
        // Post queues the call, so Show returns before the sheet opens. The status is captured by
        // the lambda until the UI thread runs it.
        _uiDispatcher.Post(() => _viewModel.Show(status));
    }
}
