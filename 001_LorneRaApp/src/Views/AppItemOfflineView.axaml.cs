using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LorneRa.App.Views;

public class AppItemOfflineView : UserControl
{
    public AppItemOfflineView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the paired .axaml markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
