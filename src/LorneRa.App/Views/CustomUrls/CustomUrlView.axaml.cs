using Avalonia.Controls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlView : UserControl
{
    public CustomUrlView()
    {
        InitializeComponent();
    }
}
