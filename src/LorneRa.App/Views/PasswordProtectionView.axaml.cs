using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LorneRa.App.ViewModels;

namespace LorneRa.App.Views;

public partial class PasswordProtectionView : UserControl
{
    public PasswordProtectionView()
    {
        // Loads the XAML; its compiled bindings expect a PasswordProtectionViewModel DataContext.
        InitializeComponent();
        // The view model shows the reveal button only while the field has focus, and a TextBox's
        // focus can't be bound back, so it is passed on here.
        PasswordInput.GotFocus += OnPasswordInputFocusChanged;
        PasswordInput.LostFocus += OnPasswordInputFocusChanged;
    }

    private void OnPasswordInputFocusChanged(object? sender, RoutedEventArgs args)
    {
        if (DataContext is PasswordProtectionViewModel viewModel)
        {
            viewModel.IsPasswordFieldFocused = args is GotFocusEventArgs;
        }
    }
}
