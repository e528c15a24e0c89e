/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LorneRa.App.Views;

public partial class FirstRunSetupView : UserControl
{
    public FirstRunSetupView()
    {
        // Builds the controls declared in the matching XAML markup.
        InitializeComponent();
    }
}
