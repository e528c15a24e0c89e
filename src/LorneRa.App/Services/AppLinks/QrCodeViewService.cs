using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Shows and hides the QR sheet; both are posted to the UI thread, since a link may stop from a
/// background task.
/// </summary>
public sealed class QrCodeViewService : IQrCodeViewService
{
    private readonly QrCodeViewModel _viewModel;
    private readonly IUiDispatcher _uiDispatcher;

    public QrCodeViewService(QrCodeViewModel viewModel, IUiDispatcher uiDispatcher)
    {
        _viewModel = viewModel;
        _uiDispatcher = uiDispatcher;
    }

    public void Show(QrCodeRequest request)
    {
        _uiDispatcher.Post(() => _viewModel.Show(request));
    }

    public void Hide(string publicUrl)
    {
        _uiDispatcher.Post(() => _viewModel.Hide(publicUrl));
    }
}
