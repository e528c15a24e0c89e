using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class CloudflareRateLimitInfoView : UserControl
{
    public CloudflareRateLimitInfoView()
    {
        InitializeComponent();
    }
}
