using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the password sheet on the shared view model; the task completes with null when the sheet
/// is cancelled or replaced by a newer request.
/// </summary>
public sealed class PasswordProtectionViewService : IPasswordProtectionViewService
{
    private readonly PasswordProtectionViewModel _viewModel;

    public PasswordProtectionViewService(PasswordProtectionViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public Task<PasswordProtectionResult> ShowAsync(PasswordProtectionRequest request)
    {
        return _viewModel.ShowAsync(request);
    }
}
