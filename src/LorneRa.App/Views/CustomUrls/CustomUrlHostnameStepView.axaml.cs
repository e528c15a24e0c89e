using Avalonia.Controls;
using LorneRa.App.ViewModels.CustomUrls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlHostnameStepView : UserControl
{
    public CustomUrlHostnameStepView()
    {
        InitializeComponent();
        HostnameTextBox.TextChanged += OnHostnameTextChanged;
    }

    private void OnHostnameTextChanged(object? sender, TextChangedEventArgs args)
    {
        // Characters a hostname label cannot hold are dropped as they are typed or pasted, so the
        // field shows the label that is checked; the caret stays where the user was typing.
        var text = HostnameTextBox.Text ?? string.Empty;
        var filtered = CustomUrlHostnameNormalizer.FilterInput(text);
        if (filtered == text)
        {
            return;
        }

        var caretIndex = HostnameTextBox.CaretIndex - (text.Length - filtered.Length);
        HostnameTextBox.Text = filtered;
        HostnameTextBox.CaretIndex = Math.Clamp(caretIndex, 0, filtered.Length);
    }
}
