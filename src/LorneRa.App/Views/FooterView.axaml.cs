using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class FooterView : UserControl
{
    public FooterView()
    {
        InitializeComponent();
    }
}
