using Avalonia.Controls;

namespace LorneRa.App.Views;

/// <summary>
/// The tray popup. TrayPopupService sets its DataContext and turns Close into Hide.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
