using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LorneRa.App.Views;

public partial class ShutdownConfirmationSheet : UserControl
{
    /// <summary>
    /// The bindings are compiled against MainWindowViewModel, so the DataContext must be one.
    /// </summary>
    public ShutdownConfirmationSheet()
    {
        InitializeComponent();
    }
}
