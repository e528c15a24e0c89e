/*
 * Avalonia user control whose visual content is defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LorneRa.App.Views;

public partial class AppItemOfflineView : UserControl
{
    public AppItemOfflineView()
    {
        // Loads the markup, so its controls exist before any use.
        InitializeComponent();
    }
}
