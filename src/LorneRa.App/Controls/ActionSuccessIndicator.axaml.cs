/*
 * Avalonia user control holding one boolean, IsConfirmed, kept in the property system so XAML
 * styles and bindings can read or set it.
 */
using Avalonia;
using Avalonia.Controls;

namespace LorneRa.App.Controls;

public partial class ActionSuccessIndicator : UserControl
{
    /// <summary>
    /// Registered without a default, so it starts false.
    /// </summary>
    public static readonly StyledProperty<bool> IsConfirmedProperty =
        AvaloniaProperty.Register<ActionSuccessIndicator, bool>(nameof(IsConfirmed));

    public ActionSuccessIndicator()
    {
        InitializeComponent();
    }

    public bool IsConfirmed
    {
        get => GetValue(IsConfirmedProperty);
        set => SetValue(IsConfirmedProperty, value);
    }
}
