using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class AppListView : UserControl
{
    public AppListView()
    {
        InitializeComponent();
    }
}
