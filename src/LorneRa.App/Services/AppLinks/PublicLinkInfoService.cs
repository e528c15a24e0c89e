using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Shows and hides the "still checking" sheet; both are posted to the UI thread, because the
/// verification callbacks that drive them run on background threads.
/// </summary>
public sealed class PublicLinkInfoService : IPublicLinkInfoService
{
    private readonly PublicLinkInfoViewModel _viewModel;
    private readonly IUiDispatcher _uiDispatcher;

    public PublicLinkInfoService(PublicLinkInfoViewModel viewModel, IUiDispatcher uiDispatcher)
    {
        _viewModel = viewModel;
        _uiDispatcher = uiDispatcher;
    }

    public void Show(PublicLinkInfoRequest request)
    {
        _uiDispatcher.Post(() => _viewModel.Show(request));
    }

    public void Hide(string publicUrl)
    {
        _uiDispatcher.Post(() => _viewModel.Hide(publicUrl));
    }
}
