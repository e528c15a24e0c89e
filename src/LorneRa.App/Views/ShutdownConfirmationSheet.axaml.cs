using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LorneRa.App.Views;

public partial class ShutdownConfirmationSheet : UserControl
{
    /// <summary>
    /// The bindings are compiled against ShutdownConfirmationViewModel, so the DataContext must be one.
    /// </summary>
    public ShutdownConfirmationSheet()
    {
        InitializeComponent();
    }
}
