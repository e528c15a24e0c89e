/*
 * Creates an AppItemViewModel for a given LocalApp and hands every row this factory builds the
 * same four injected services. All those rows therefore share one link service, one start gate,
 * one traffic counter and one UI dispatcher.
 */
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.ViewModels;
using LorneRa.App.ViewModels;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.App.Services.ViewModels;

/// <summary>
/// Builds each app row around the shared link service, start gate and traffic counts.
/// </summary>
public sealed class AppItemViewModelFactory : IAppItemViewModelFactory
{
    private readonly IAppLinkService _linkService;
    private readonly IAppLinkStartGate _startGate;
    private readonly IPublicLinkTrafficStatsService _trafficStatsService;
    private readonly IUiDispatcher _uiDispatcher;

    public AppItemViewModelFactory(
        IAppLinkService linkService,
        IAppLinkStartGate startGate,
        IPublicLinkTrafficStatsService trafficStatsService,
        IUiDispatcher uiDispatcher)
    {
        _linkService = linkService;
        _startGate = startGate;
        _trafficStatsService = trafficStatsService;
        _uiDispatcher = uiDispatcher;
    }

    public AppItemViewModel Create(LocalApp app)
    {
        // Each call builds a new row; the delay argument is left out, so the row falls back to
        // Task.Delay for its copy confirmation.
        return new AppItemViewModel(app, _linkService, _startGate, _trafficStatsService, _uiDispatcher);
    }
}
