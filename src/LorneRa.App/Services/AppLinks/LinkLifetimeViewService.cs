using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the link lifetime sheet on the shared view model; null means it was cancelled.
/// </summary>
public sealed class LinkLifetimeViewService : ILinkLifetimeViewService
{
    private readonly LinkLifetimeViewModel _viewModel;

    public LinkLifetimeViewService(LinkLifetimeViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public Task<LinkLifetimeResult?> ShowAsync(LinkLifetimeRequest request)
    {
        return _viewModel.ShowAsync(request);
    }
}
