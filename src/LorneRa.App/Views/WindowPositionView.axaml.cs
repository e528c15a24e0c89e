/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace LorneRa.App.Views;

public partial class WindowPositionView : UserControl
{
    public WindowPositionView()
    {
        // Builds the markup-defined controls; run before accessing them.
        InitializeComponent();
    }
}
