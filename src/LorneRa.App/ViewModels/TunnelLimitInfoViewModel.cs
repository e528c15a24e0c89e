using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The sheet shown when a fourth app is started while three links are live.
/// </summary>
public partial class TunnelLimitInfoViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isVisible;

    public TunnelLimitInfoViewModel()
    {
        CloseTunnelLimitInfoCommand = new RelayCommand(() => IsVisible = false);
    }

    public IRelayCommand CloseTunnelLimitInfoCommand { get; }

    public void Show()
    {
        IsVisible = true;
    }
}
