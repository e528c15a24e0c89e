using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class CloudflareTunnelErrorInfoView : UserControl
{
    public CloudflareTunnelErrorInfoView()
    {
        InitializeComponent();
    }
}
