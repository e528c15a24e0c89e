/*
 * Declares a user control whose heading, message, open state and maximum popover width are
 * Avalonia styled properties, so markup can bind or style them, while the constructor loads the
 * paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;

namespace LorneRa.App.Controls;

public partial class InfoPopover : UserControl
{
    public static readonly StyledProperty<string> HeadingProperty =
        AvaloniaProperty.Register<InfoPopover, string>(nameof(Heading), "Info");

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<InfoPopover, string>(nameof(Message), string.Empty);

    /// <summary>
    /// Starts closed, since the registered default is false.
    /// </summary>
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<InfoPopover, bool>(nameof(IsOpen), false);

    /// <summary>
    /// Falls back to 260 whenever no local value, binding or style supplies one.
    /// </summary>
    public static readonly StyledProperty<double> PopoverMaxWidthProperty =
        AvaloniaProperty.Register<InfoPopover, double>(nameof(PopoverMaxWidth), 260d);

    public InfoPopover()
    {
        // Builds the child controls declared in the paired XAML file.
        InitializeComponent();
    }

    public string Heading
    {
        // Returns the effective value, which may come from a style or binding rather than this
        // setter.
        get => GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public double PopoverMaxWidth
    {
        get => GetValue(PopoverMaxWidthProperty);
        set => SetValue(PopoverMaxWidthProperty, value);
    }
}
