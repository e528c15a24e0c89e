/*
 * Builds the app's style collection in code. It starts with the Fluent base theme, adds two style
 * files loaded by relative URI, then adds selector-based styles for text boxes, combo box items,
 * and combo boxes that carry the CompactSettingCombo class. BuildTheme creates an empty Styles and
 * passes it to PopulateTheme, which appends every entry in a fixed order. Most colours are dynamic
 * resource references made by ResourceSetter, so keys such as PrimaryColor must be defined in
 * resources reachable from the styled control. When two matching styles set the same property, the
 * one added later wins, so the order of the steps below is part of the behaviour.
 */
namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AvaloniaResources
    {
        /// <summary>
        /// Only appends and never clears, so calling this twice on one collection adds every style
        /// twice. The service provider is used only by the StyleInclude entries, which need it to
        /// resolve their relative Source paths.
        /// </summary>
        public static void PopulateTheme(global::System.IServiceProvider serviceProvider, global::Avalonia.Styling.Styles styles)
        {
            // The base theme goes in first so that every style added after it can override the
            // theme's values for the same properties.
            styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());
            // The leading slash makes this path relative to the application's resource root rather
            // than to this class's location.
            styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(serviceProvider)
            {
                Source = new global::System.Uri("/Styles/Layout.axaml", global::System.UriKind.Relative)
            });
            styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(serviceProvider)
            {
                Source = new global::System.Uri("/Styles/ShutdownSheetStyles.axaml", global::System.UriKind.Relative)
            });

            // Inverts the colours of a text selection: the highlight uses PrimaryColor and the
            // selected characters use BackgroundColor.
            var textBoxStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBox))
            };
            textBoxStyle.Add(ResourceSetter(global::Avalonia.Controls.TextBox.SelectionBrushProperty, "PrimaryColor"));
            textBoxStyle.Add(ResourceSetter(global::Avalonia.Controls.TextBox.SelectionForegroundBrushProperty, "BackgroundColor"));
            styles.Add(textBoxStyle);

            var comboBoxItemStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem))
            };
            // With 6 px of padding above and 6 px below, a 34 px minimum leaves at least 22 px of
            // height for the item's content.
            comboBoxItemStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.MinHeightProperty, 34.0));
            comboBoxItemStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new global::Avalonia.Thickness(12.0, 6.0, 12.0, 6.0)));
            comboBoxItemStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "SurfaceColor"));
            comboBoxItemStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextPrimaryColor"));
            styles.Add(comboBoxItemStyle);

            var comboBoxItemHoverStyle = new global::Avalonia.Styling.Style
            {
                // ":pointerover" is a pseudo-class, so this style applies only while the pointer
                // is over an item and drops off when it leaves.
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem)), ":pointerover")
            };
            comboBoxItemHoverStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "SurfacePressedColor"));
            comboBoxItemHoverStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextPrimaryColor"));
            styles.Add(comboBoxItemHoverStyle);

            // Added after the hover style, so an item that is both selected and hovered takes
            // PrimaryColor from here rather than the hover colour.
            var comboBoxItemSelectedStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem)), ":selected")
            };
            comboBoxItemSelectedStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "PrimaryColor"));
            comboBoxItemSelectedStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "BackgroundColor"));
            styles.Add(comboBoxItemSelectedStyle);

            // The double pseudo-class selector matches only items that are selected and hovered at
            // once. Because it is added after the selected style, a hovered selected item shows
            // PrimaryHoverColor instead of staying on plain PrimaryColor.
            var comboBoxItemSelectedHoverStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem)), ":selected"), ":pointerover")
            };
            comboBoxItemSelectedHoverStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "PrimaryHoverColor"));
            comboBoxItemSelectedHoverStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "BackgroundColor"));
            styles.Add(comboBoxItemSelectedHoverStyle);

            var selectedPresenterStyle = new global::Avalonia.Styling.Style
            {
                // Reaches through the template of a selected item to its ContentPresenter and sets
                // the presenter's own colours. A background the theme gives the presenter directly
                // is not changed by the item-level setters above.
                Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem)), ":selected")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter))
            };
            selectedPresenterStyle.Add(ResourceSetter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, "PrimaryColor"));
            selectedPresenterStyle.Add(ResourceSetter(global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, "BackgroundColor"));
            styles.Add(selectedPresenterStyle);

            var selectedHoverPresenterStyle = new global::Avalonia.Styling.Style
            {
                // Mirrors the selected-and-hovered item style one level down, on the presenter, so
                // both layers switch to PrimaryHoverColor together.
                Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBoxItem)), ":selected"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter))
            };
            selectedHoverPresenterStyle.Add(ResourceSetter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, "PrimaryHoverColor"));
            selectedHoverPresenterStyle.Add(ResourceSetter(global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, "BackgroundColor"));
            styles.Add(selectedHoverPresenterStyle);

            var compactComboStyle = new global::Avalonia.Styling.Style
            {
                // Matches only ComboBox controls whose Classes include CompactSettingCombo; other
                // combo boxes keep the theme defaults.
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBox)), "CompactSettingCombo")
            };
            // Fixed width of 86 px. Height and MinHeight are both set to 30 so a larger theme
            // minimum cannot make the box taller than its stated height.
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.WidthProperty, 86.0));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.MinHeightProperty, 30.0));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.HeightProperty, 30.0));
            // No vertical padding is needed because the content is centred vertically inside the
            // fixed 30 px height.
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new global::Avalonia.Thickness(10.0, 0.0, 10.0, 0.0)));
            compactComboStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "SurfaceColor"));
            compactComboStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextPrimaryColor"));
            compactComboStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "BorderColor"));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new global::Avalonia.Thickness(1.0, 1.0, 1.0, 1.0)));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new global::Avalonia.CornerRadius(8.0, 8.0, 8.0, 8.0)));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.ComboBox.HorizontalContentAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center));
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.ComboBox.VerticalContentAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center));
            // Shows a hand cursor while enabled; the disabled style below sets it back to an
            // arrow.
            compactComboStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Input.InputElement.CursorProperty, new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)));
            styles.Add(compactComboStyle);

            var compactComboHoverStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBox)), "CompactSettingCombo"), ":pointerover")
            };
            // On hover only the border brush changes; the background and text keep the base
            // compact colours.
            compactComboHoverStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "BorderHoverColor"));
            styles.Add(compactComboHoverStyle);

            var compactComboFocusStyle = new global::Avalonia.Styling.Style
            {
                // Added after the hover style, so a focused combo box under the pointer keeps the
                // PrimaryColor focus border rather than the hover border.
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBox)), "CompactSettingCombo"), ":focus")
            };
            compactComboFocusStyle.Add(ResourceSetter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "PrimaryColor"));
            styles.Add(compactComboFocusStyle);

            var compactComboDisabledStyle = new global::Avalonia.Styling.Style
            {
                Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ComboBox)), "CompactSettingCombo"), ":disabled")
            };
            // Opacity dims the whole control, content included. Because this style comes last, its
            // arrow cursor overrides the hand cursor from the base compact style.
            compactComboDisabledStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Visual.OpacityProperty, 0.55));
            compactComboDisabledStyle.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Input.InputElement.CursorProperty, new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Arrow)));
            styles.Add(compactComboDisabledStyle);
        }

        /// <summary>
        /// Returns a new collection built by PopulateTheme on each call; nothing is cached between
        /// calls.
        /// </summary>
        public static global::Avalonia.Styling.Styles BuildTheme(global::System.IServiceProvider serviceProvider)
        {
            var styles = new global::Avalonia.Styling.Styles();
            PopulateTheme(serviceProvider, styles);
            return styles;
        }

        /// <summary>
        /// Wraps the key in a DynamicResourceExtension, so the brush is looked up when the setter
        /// is applied to a control and follows later changes to that resource, instead of being
        /// fixed when the style is built. Keys are matched as exact strings.
        /// </summary>
        private static global::Avalonia.Styling.Setter ResourceSetter(global::Avalonia.AvaloniaProperty property, string resourceKey)
        {
            return new global::Avalonia.Styling.Setter(property, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resourceKey));
        }
    }
}
