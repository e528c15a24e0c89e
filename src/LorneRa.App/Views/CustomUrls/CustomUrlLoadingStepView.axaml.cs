using Avalonia.Controls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlLoadingStepView : UserControl
{
    public CustomUrlLoadingStepView()
    {
        // Loads the markup; its uncompiled ProgressMessage binding resolves from DataContext at
        // runtime.
        InitializeComponent();
    }
}
