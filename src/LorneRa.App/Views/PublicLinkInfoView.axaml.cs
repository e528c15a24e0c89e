/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace LorneRa.App.Views;

public partial class PublicLinkInfoView : UserControl
{
    public PublicLinkInfoView()
    {
        InitializeComponent();
    }
}
