using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class ResponsibleUseView : UserControl
{
    public ResponsibleUseView()
    {
        // Loads the markup; its compiled bindings expect a ResponsibleUseViewModel DataContext.
        InitializeComponent();
    }
}
