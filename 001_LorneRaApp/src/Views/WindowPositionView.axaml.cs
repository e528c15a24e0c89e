using Avalonia.Controls;
using Avalonia.Data;

namespace LorneRa.App.Views;

public class WindowPositionView : UserControl
{
    public WindowPositionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, so the control stays empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (!loadXaml)
        {
            return;
        }

        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
