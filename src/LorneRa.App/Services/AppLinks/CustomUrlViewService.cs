using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.ViewModels.CustomUrls;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Opens the custom URL setup panel for an app, and passes password and stop requests for a
/// running custom URL, found by its port, to the custom-domain provider.
/// </summary>
public sealed class CustomUrlViewService : ICustomUrlViewService
{
    private readonly CustomUrlViewModel _viewModel;
    private readonly ICustomDomainProvider _provider;

    public CustomUrlViewService(CustomUrlViewModel viewModel, ICustomDomainProvider provider)
    {
        _viewModel = viewModel;
        _provider = provider;
    }

    /// <summary>
    /// Completes with the published link once the app is live; the task is cancelled
    /// (OperationCanceledException) when the user closes the panel before that.
    /// </summary>
    public Task<CustomUrlResult> ShowAsync(CustomUrlRequest request)
    {
        return _viewModel.ShowAsync(request);
    }

    public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection)
    {
        return _provider.UpdatePasswordProtectionAsync(port, passwordProtection);
    }

    public Task StopAsync(int port)
    {
        return _provider.StopAsync(port);
    }
}
