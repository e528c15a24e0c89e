using Avalonia.Controls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlSuccessStepView : UserControl
{
    public CustomUrlSuccessStepView()
    {
        // Builds the XAML layout; the link text binds PublishedUrl from DataContext.
        InitializeComponent();
    }
}
