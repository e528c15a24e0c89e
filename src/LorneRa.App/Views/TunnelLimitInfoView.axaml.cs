using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Views;

public partial class TunnelLimitInfoView : UserControl
{
    /// <summary>
    /// DataContext is inherited; compiled bindings expect TunnelLimitInfoViewModel.
    /// </summary>
    public TunnelLimitInfoView()
    {
        // Without this, the sheet's markup never loads and nothing renders.
        AvaloniaXamlLoader.Load(this);
    }
}
