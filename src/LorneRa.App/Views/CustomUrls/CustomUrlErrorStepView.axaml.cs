/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlErrorStepView : UserControl
{
    public CustomUrlErrorStepView()
    {
        // Builds the controls declared in the markup; without it the view stays empty.
        InitializeComponent();
    }
}
