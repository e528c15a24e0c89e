using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace LorneRa.App.Views.CustomUrls;
public class CustomUrlPublishingStepView : UserControl
{
    public CustomUrlPublishingStepView()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false skips loading the markup, so the view stays empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
