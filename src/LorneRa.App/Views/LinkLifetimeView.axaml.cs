/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class LinkLifetimeView : UserControl
{
    public LinkLifetimeView()
    {
        InitializeComponent();
    }
}
