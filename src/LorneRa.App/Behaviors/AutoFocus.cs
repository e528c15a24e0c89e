using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace LorneRa.App.Behaviors;

/// <summary>
/// Attached behaviour that gives keyboard focus to a control once it is loaded, so a step shown in
/// the custom URL setup can be used from the keyboard without a click first.
/// </summary>
public static class AutoFocus
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(AutoFocus));

    static AutoFocus()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(Control element) => element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Control element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(Control element, AvaloniaPropertyChangedEventArgs args)
    {
        element.Loaded -= OnLoaded;
        if (args.GetNewValue<bool>())
        {
            element.Loaded += OnLoaded;
        }
    }

    private static void OnLoaded(object? sender, RoutedEventArgs args)
    {
        if (sender is not Control element)
        {
            return;
        }

        // Posted so focus is taken after the rest of the step has been laid out; taking it inside
        // Loaded can be undone by the container that is still arranging its content.
        Dispatcher.UIThread.Post(() => element.Focus(), DispatcherPriority.Loaded);
    }
}
