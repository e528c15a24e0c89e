using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace LorneRa.App.Controls;

// Surface for surfacing short, actionable error messages without a
// hard-error banner look.
//
// Shows a small error icon; the popover opens while IsOpen is true. The
// popover anchors below the trigger, paints as a raised surface with an
// error-coloured border and medium radius, and closes when the user clicks
// elsewhere.
//
// Usage:
//   <controls:ErrorPopover Heading="…" Message="…" IsOpen="{Binding HasError}"/>
public partial class ErrorPopover : UserControl
{
    public static readonly StyledProperty<string> HeadingProperty =
        AvaloniaProperty.Register<ErrorPopover, string>(nameof(Heading), "Error");

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<ErrorPopover, string>(nameof(Message), string.Empty);

    /// <summary>
    /// Both the trigger's IsChecked and the popup's IsOpen bind to this TwoWay. A light-dismiss
    /// click elsewhere writes false back here, which also unchecks the icon. Setting it from a
    /// binding opens or closes both together.
    /// </summary>
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<ErrorPopover, bool>(nameof(IsOpen), false);

    /// <summary>
    /// Caps the popover body at 260 by default, so long messages wrap onto more lines instead of
    /// widening it.
    /// </summary>
    public static readonly StyledProperty<double> PopoverMaxWidthProperty =
        AvaloniaProperty.Register<ErrorPopover, double>(nameof(PopoverMaxWidth), 260);

    public ErrorPopover()
    {
        InitializeComponent();
    }

    public string Heading
    {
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

    // Maximum width of the popover body. The trigger icon stays at its
    // fixed size.
    public double PopoverMaxWidth
    {
        get => GetValue(PopoverMaxWidthProperty);
        set => SetValue(PopoverMaxWidthProperty, value);
    }
}
