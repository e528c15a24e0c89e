using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The sheet shown when Cloudflare or cloudflared could not open a tunnel.
/// </summary>
public partial class CloudflareTunnelErrorInfoViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetails))]
    private string _detailsText = string.Empty;

    public CloudflareTunnelErrorInfoViewModel()
    {
        CloseCommand = new RelayCommand(() => IsVisible = false);
    }

    public IRelayCommand CloseCommand { get; }

    public bool HasDetails => DetailsText.Length > 0;

    /// <summary>
    /// Only the known parts are listed, e.g. "Error 1033 · HTTP 530 Origin Unreachable".
    /// </summary>
    public void Show(CloudflareTunnelErrorInfoRequest request)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.ErrorCode))
        {
            parts.Add($"Error {request.ErrorCode}");
        }

        if (request.HttpStatusCode is int statusCode)
        {
            parts.Add(string.IsNullOrWhiteSpace(request.HttpStatusText)
                ? $"HTTP {statusCode}"
                : $"HTTP {statusCode} {request.HttpStatusText}");
        }

        DetailsText = string.Join(" · ", parts);
        IsVisible = true;
    }
}
