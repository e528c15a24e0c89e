/*
 * Avalonia user control whose constructor loads its XAML-defined layout when created.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace LorneRa.App.Views.CustomUrls;
public partial class CustomUrlPublishingStepView : UserControl
{
    public CustomUrlPublishingStepView()
    {
        InitializeComponent(true);
    }
}
