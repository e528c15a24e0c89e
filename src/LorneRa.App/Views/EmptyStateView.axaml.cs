using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class EmptyStateView : UserControl
{
    public EmptyStateView()
    {
        InitializeComponent();
    }
}
