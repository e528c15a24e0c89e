using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class ToastHostView : UserControl
{
    public ToastHostView()
    {
        InitializeComponent();
    }
}
