/*
 * Keeps a TextBox to a whole number through three handlers that IsEnabled attaches and detaches
 * together. A tunnelling TextInput handler refuses typed non-digits, TextChanged strips whatever
 * else arrived and caps the value at MaxValue on each edit, and LostFocus raises an empty or too
 * small value to MinValue. The lower bound is not enforced while typing, so with MinValue 5 the
 * field may show "2" until focus leaves.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace LorneRa.App.Behaviors;

/// <summary>
/// Turns a TextBox into a whole-number field: only digits can be typed or pasted, a number above
/// MaxValue is lowered to it, and an empty or too small field becomes MinValue when focus leaves.
/// </summary>
public static class NumericTextBox
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "IsEnabled",
            typeof(NumericTextBox));

    public static readonly AttachedProperty<int> MinValueProperty =
        AvaloniaProperty.RegisterAttached<TextBox, int>(
            "MinValue",
            typeof(NumericTextBox));

    /// <summary>
    /// With this default the field has no cap until MaxValue is set; MinValue has no default given,
    /// so it is 0.
    /// </summary>
    public static readonly AttachedProperty<int> MaxValueProperty =
        AvaloniaProperty.RegisterAttached<TextBox, int>(
            "MaxValue",
            typeof(NumericTextBox),
            int.MaxValue);

    static NumericTextBox()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBox>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(TextBox textBox) => textBox.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(TextBox textBox, bool value) => textBox.SetValue(IsEnabledProperty, value);

    public static int GetMinValue(TextBox textBox) => textBox.GetValue(MinValueProperty);

    public static void SetMinValue(TextBox textBox, int value) => textBox.SetValue(MinValueProperty, value);

    public static int GetMaxValue(TextBox textBox) => textBox.GetValue(MaxValueProperty);

    public static void SetMaxValue(TextBox textBox, int value) => textBox.SetValue(MaxValueProperty, value);

    private static void OnIsEnabledChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.GetNewValue<bool>())
        {
            // Tunnel: the typed text is refused before the TextBox inserts it.
            textBox.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
            textBox.TextChanged += OnTextChanged;
            textBox.LostFocus += OnLostFocus;
        }
        else
        {
            textBox.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
            textBox.TextChanged -= OnTextChanged;
            textBox.LostFocus -= OnLostFocus;
        }
    }

    private static void OnTextInput(object? sender, TextInputEventArgs args)
    {
        // Null text passes, and an empty string passes All vacuously, so only input holding a
        // non-digit is refused.
        if (args.Text is { } text && !text.All(char.IsAsciiDigit))
        {
            args.Handled = true;
        }
    }

    /// <summary>
    /// Pasted text does not raise TextInput, so non-digits are dropped here as well.
    /// </summary>
    private static void OnTextChanged(object? sender, TextChangedEventArgs args)
    {
        if (sender is not TextBox textBox || string.IsNullOrEmpty(textBox.Text))
        {
            return;
        }

        // With MaxValue 100, pasting "1a50" leaves "150", which is above 100, so the field becomes
        // "100"; text with no digits at all clears the field.
        var digits = new string(textBox.Text.Where(char.IsAsciiDigit).ToArray());
        var maxValue = GetMaxValue(textBox);
        if (digits.Length > 0 &&
            (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value > maxValue))
        {
            digits = maxValue.ToString(CultureInfo.InvariantCulture);
        }

        // Setting Text raises TextChanged again; that pass finds the digits equal to the text and
        // stops, so the handler does not loop.
        if (digits != textBox.Text)
        {
            textBox.Text = digits;
            textBox.CaretIndex = digits.Length;
        }
    }

    private static void OnLostFocus(object? sender, RoutedEventArgs args)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        var minValue = GetMinValue(textBox);
        // An empty field fails TryParse as well, so leaving it blank gives MinValue.
        if (!int.TryParse(textBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
            value < minValue)
        {
            textBox.Text = minValue.ToString(CultureInfo.InvariantCulture);
        }
    }
}
