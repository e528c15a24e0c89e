/*
 * Avalonia user control whose content comes from its paired markup.
 */
using Avalonia.Controls;

namespace LorneRa.App.Views;

public partial class QrCodeView : UserControl
{
    public QrCodeView()
    {
        // Loads that markup; without it the control stays empty.
        InitializeComponent();
    }
}
