using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class AppItemLiveView : UserControl
{
    public AppItemLiveView()
    {
        InitializeComponent();
    }
}
