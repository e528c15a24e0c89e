using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The sheet shown when Cloudflare refuses new quick links for a while.
/// </summary>
public partial class CloudflareRateLimitInfoViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _retryText = string.Empty;

    public CloudflareRateLimitInfoViewModel()
    {
        CloseCommand = new RelayCommand(() => IsVisible = false);
    }

    public IRelayCommand CloseCommand { get; }

    /// <summary>
    /// The wait is rounded up to whole minutes, so 90 seconds reads "about 2 minutes"; a status
    /// without a remaining wait gives a general hint.
    /// </summary>
    public void Show(TunnelRateLimitStatus status)
    {
        var minutes = (int)Math.Ceiling(status.Remaining.TotalMinutes);
        RetryText = minutes switch
        {
            <= 0 => "Try again in a few minutes.",
            1 => "Try again in about 1 minute.",
            _ => $"Try again in about {minutes} minutes."
        };
        IsVisible = true;
    }
}
