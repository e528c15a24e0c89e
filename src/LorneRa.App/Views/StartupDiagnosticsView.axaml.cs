/*
 * Code-behind for an Avalonia user control that only loads its markup.
 */
using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class StartupDiagnosticsView : UserControl
{
    public StartupDiagnosticsView()
    {
        // Builds the controls from the paired XAML; without it the view renders empty.
        InitializeComponent();
    }
}
