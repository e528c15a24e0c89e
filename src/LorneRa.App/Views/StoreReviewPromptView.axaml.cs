using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class StoreReviewPromptView : UserControl
{
    public StoreReviewPromptView()
    {
        // Loads the markup; its compiled bindings expect a StoreReviewPromptViewModel DataContext.
        InitializeComponent();
    }
}
