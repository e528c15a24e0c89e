/*
 * A user control that loads its XAML markup when constructed and exposes an integer Port styled
 * property for bindings and styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LorneRa.App.Controls;

public partial class PortBadge : UserControl
{
    /// <summary>
    /// Registered without a default, so Port reads zero until set.
    /// </summary>
    public static readonly StyledProperty<int> PortProperty =
        AvaloniaProperty.Register<PortBadge, int>(nameof(Port));

    public PortBadge()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public int Port
    {
        get => GetValue(PortProperty);
        set => SetValue(PortProperty, value);
    }
}
