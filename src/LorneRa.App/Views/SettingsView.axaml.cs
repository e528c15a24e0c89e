/*
 * Avalonia user control whose constructor just builds its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace LorneRa.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the paired AXAML layout; without it the control stays empty.
        InitializeComponent();
    }
}
