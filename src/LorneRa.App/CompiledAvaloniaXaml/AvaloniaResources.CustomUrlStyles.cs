/*
 * Fills a Styles collection with the look of a custom-URL flow: text inputs, a status box, a
 * requirements list, a zone picker, inline paste and close buttons, a publish progress track and
 * an animated success display. Each block calls the local Add helper, which builds a Style from a
 * selector and setters and appends it to rootInstance at once. Brushes come either from named
 * theme resources looked up through the supplied service provider or from literal ARGB values. A
 * few styles are kept in variables so that looping or one-shot opacity animations can be attached
 * after they are added. Because Avalonia lets a later matching style win over an earlier one, the
 * order of the Add calls sets which setter applies when several selectors match.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace CompiledAvaloniaXaml
{
    public partial class AvaloniaResources
    {
        /// <summary>Compiled avalonia XAML populator.</summary>
        public static void PopulateCustomUrlStyles(IServiceProvider serviceProvider, Styles rootInstance)
        {
            // Looks up a theme resource by key through the service provider given to the
            // populator, using a static (not dynamic) resource lookup; each call builds a new
            // extension and resolves the key again. Unlike the other helpers it is not static
            // because it captures serviceProvider.
            object Resource(string key) => new StaticResourceExtension(key).ProvideValue(serviceProvider);

            // Thin wrapper so each style can list its property and value pairs briefly; it adds
            // nothing beyond the Setter constructor.
            static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

            // Builds a solid brush from a packed 32-bit ARGB value whose highest byte is alpha, so
            // 0x00FFFFFFu has alpha 0 and paints nothing, while 0xFF.... values are fully opaque.
            static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

            // Looping opacity animation that goes low, then high, then back to low, with peakCue
            // as the fraction of the duration at which the high value is reached. For example, 900
            // ms with peakCue 0.5 peaks at 450 ms and returns to low at 900 ms before repeating.
            // The low value at both ends avoids a jump between iterations.
            static Animation OpacityPulse(TimeSpan duration, double low, double peakCue, double high) => new Animation
            {
                Duration = duration,
                IterationCount = IterationCount.Infinite,
                Easing = new QuadraticEaseOut(),
                Children =
                {
                    new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, low) } },
                    new KeyFrame { Cue = new Cue(peakCue), Setters = { new Setter(Visual.OpacityProperty, high) } },
                    new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, low) } },
                },
            };

            // Creates one style from the selector builder, copies the setters into it in the given
            // order, appends it to rootInstance and returns it so the caller can attach
            // animations. Called with no setters, as the spark variants do, it yields a style that
            // only carries animations added later.
            Style Add(Func<Selector?, Selector> selector, params SetterBase[] setters)
            {
                var style = new Style(selector);
                foreach (var setter in setters)
                {
                    style.Setters.Add(setter);
                }
                // Appending here, in call order, is what gives later Add calls priority over
                // earlier ones that match the same control.
                rootInstance.Add(style);
                return style;
            }

            // Input fields
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput"),
                Set(Layoutable.MinHeightProperty, 44d),
                Set(Layoutable.HeightProperty, 44d),
                Set(TemplatedControl.PaddingProperty, new Thickness(12d, 9d, 12d, 9d)),
                Set(TemplatedControl.BackgroundProperty, Resource("SurfaceColor")),
                Set(TemplatedControl.ForegroundProperty, Resource("TextPrimaryColor")),
                Set(TemplatedControl.BorderBrushProperty, Resource("BorderColor")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Set(TemplatedControl.FontSizeProperty, 14d));
            // Matches only inputs that carry both classes, and is added after the base input
            // style, so its 40 height and 13 font size replace the base 44 and 14. Its right
            // padding of 44 is wider than the 34-wide inline paste button styled further down.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class("CustomUrlTokenInput"),
                Set(Layoutable.MinHeightProperty, 40d),
                Set(Layoutable.HeightProperty, 40d),
                Set(TemplatedControl.PaddingProperty, new Thickness(12d, 2d, 44d, 0d)),
                Set(TemplatedControl.FontSizeProperty, 13d));
            // Resets the hovered border to the same idle brush, so hovering an unfocused input
            // shows no change from this style set.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":pointerover"),
                Set(TemplatedControl.BorderBrushProperty, Resource("BorderColor")));
            // Added after the hover style, so a focused input shows PrimaryColor even while the
            // pointer is over it.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":focus"),
                Set(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor")));
            // Covers the focused-and-hovered case explicitly with the same PrimaryColor; being
            // later, it wins over both the hover and the plain focus styles.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":focus").Class(":pointerover"),
                Set(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor")));
            // Uses :focus-within so that the border also turns PrimaryColor when focus sits on an
            // element inside the text box rather than on the box itself.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":focus-within"),
                Set(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor")));
            // Reaches into the TextBox template and sets the brush on the border named
            // PART_BorderElement directly, not through the TextBox's own BorderBrush property.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")));
            // Same template-part override as the focus case, applied when focus is within the
            // input.
            Add(x => x.OfType<TextBox>().Class("CustomUrlInput").Class(":focus-within").Template().OfType<Border>().Name("PART_BorderElement"),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")));

            // Status box
            Add(x => x.OfType<Border>().Class("CustomUrlStatus"),
                Set(Border.BorderBrushProperty, Resource("BorderColor")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8d)),
                Set(Decorator.PaddingProperty, new Thickness(11d, 9d, 11d, 9d)),
                Set(Layoutable.MinHeightProperty, 42d),
                Set(Border.BackgroundProperty, Resource("SurfaceColor")));
            // Only the border colour changes for a successful status; padding, radius and
            // background stay those of the base status style.
            Add(x => x.OfType<Border>().Class("CustomUrlStatus").Class("Success"),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")));
            // Added after Success, so a status border carrying both Success and Error shows
            // DangerColor.
            Add(x => x.OfType<Border>().Class("CustomUrlStatus").Class("Error"),
                Set(Border.BorderBrushProperty, Resource("DangerColor")));

            // Requirements list
            Add(x => x.OfType<Border>().Class("CustomUrlRequirements"),
                Set(Border.BorderBrushProperty, Brush(0xFF35506Au)),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8d)),
                Set(Decorator.PaddingProperty, new Thickness(12d, 11d, 12d, 11d)),
                Set(Border.BackgroundProperty, Brush(0xFF111820u)));
            // Title text of the requirements box; size and weight are set here because no shared
            // text style covers them.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlRequirementsTitle"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Resource("TextPrimaryColor")));
            // Gap of 9 between the grid columns of each requirement row, typically the mark and
            // its text.
            Add(x => x.OfType<Grid>().Class("CustomUrlRequirementRow"),
                Set(Grid.ColumnSpacingProperty, 9d));
            // A 20 by 20 box with corner radius 10 (half the side) renders as a circle.
            Add(x => x.OfType<Border>().Class("CustomUrlRequirementMark"),
                Set(Layoutable.WidthProperty, 20d),
                Set(Layoutable.HeightProperty, 20d),
                Set(Border.CornerRadiusProperty, new CornerRadius(10d)),
                Set(Border.BackgroundProperty, Brush(0xFF1F2A36u)),
                Set(Border.BorderBrushProperty, Brush(0x5564B5FFu)),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Both alignments are centred so the short mark text sits in the middle of the
            // 20-pixel circle.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlRequirementMarkText"),
                Set(TextBlock.FontSizeProperty, 10d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Resource("PrimaryColor")),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Wrapping lets long requirement text grow the row downwards instead of being clipped
            // at the grid width.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlRequirementText"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.ForegroundProperty, Resource("TextPrimaryColor")),
                Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Spinner
            Add(x => x.OfType<Grid>().Class("CustomUrlSpinner"),
                Set(Layoutable.WidthProperty, 30d));
            // Dots take PrimaryColor; the spinner grid itself only fixes a width of 30 here.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlSpinnerDot"),
                Set(Shape.FillProperty, Resource("PrimaryColor")));

            // Publish peek
            Add(x => x.OfType<Grid>().Class("CustomUrlPublishPeekStage"),
                Set(Layoutable.WidthProperty, 284d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            // The render transform moves the icon 44 pixels up from its top-aligned slot. Render
            // transforms do not change layout, so the stage does not grow to fit the raised icon.
            Add(x => x.OfType<Grid>().Class("CustomUrlPublishPeekIcon"),
                Set(Layoutable.WidthProperty, 78d),
                Set(Layoutable.HeightProperty, 78d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("translate(0,-44px)")));
            // The 70-pixel glow sits behind the 68-pixel logo inside the 78-pixel icon grid,
            // leaving a thin ring of faint PrimaryColor at opacity 0.16 around it.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlPublishPeekGlow"),
                Set(Layoutable.WidthProperty, 70d),
                Set(Layoutable.HeightProperty, 70d),
                Set(Shape.FillProperty, Resource("PrimaryColor")),
                Set(Visual.OpacityProperty, 0.16d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Opacity 0.96 keeps the logo slightly see-through over the glow.
            Add(x => x.OfType<Image>().Class("CustomUrlPublishPeekLogo"),
                Set(Layoutable.WidthProperty, 68d),
                Set(Layoutable.HeightProperty, 68d),
                Set(Visual.OpacityProperty, 0.96d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Zone picker
            Add(x => x.OfType<Border>().Class("CustomUrlZoneOption"),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8d)),
                Set(Decorator.PaddingProperty, new Thickness(12d, 11d, 12d, 11d)),
                Set(Layoutable.MinHeightProperty, 54d),
                Set(Border.BackgroundProperty, Brush(0xFF0D1116u)),
                Set(Border.BorderBrushProperty, Resource("BorderColor")));
            // Added after the base option style, so a selected option swaps both border and
            // background while keeping the base padding and radius.
            Add(x => x.OfType<Border>().Class("CustomUrlZoneOption").Class("Selected"),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")),
                Set(Border.BackgroundProperty, Brush(0xFF0F1720u)));
            // 28 by 28 with radius 14 gives a circular number badge.
            Add(x => x.OfType<Border>().Class("CustomUrlZoneNumber"),
                Set(Layoutable.WidthProperty, 28d),
                Set(Layoutable.HeightProperty, 28d),
                Set(Border.CornerRadiusProperty, new CornerRadius(14d)),
                Set(Border.BackgroundProperty, Resource("SurfaceHoverColor")),
                Set(Border.BorderBrushProperty, Resource("BorderColor")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Selected badges switch to a literal background and a PrimaryColor border; size and
            // shape come from the base badge style.
            Add(x => x.OfType<Border>().Class("CustomUrlZoneNumber").Class("Selected"),
                Set(Border.BackgroundProperty, Brush(0xFF1F2A36u)),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")));
            Add(x => x.OfType<TextBlock>().Class("CustomUrlZoneNumberText"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Resource("TextSecondaryColor")),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Selected number text moves from TextSecondaryColor to PrimaryColor.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlZoneNumberText").Class("Selected"),
                Set(TextBlock.ForegroundProperty, Resource("PrimaryColor")));
            Add(x => x.OfType<TextBlock>().Class("CustomUrlZoneName"),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Resource("TextPrimaryColor")),
                Set(TextBlock.FontSizeProperty, 15d));
            // Selected zone names change colour only; weight and size stay from the base zone name
            // style.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlZoneName").Class("Selected"),
                Set(TextBlock.ForegroundProperty, Resource("PrimaryColor")));

            // Inline paste button
            Add(x => x.OfType<Button>().Class("CustomUrlInlinePasteButton"),
                Set(Layoutable.MinWidthProperty, 34d),
                Set(Layoutable.WidthProperty, 34d),
                Set(Layoutable.MinHeightProperty, 34d),
                Set(Layoutable.HeightProperty, 34d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0d)),
                Set(TemplatedControl.BackgroundProperty, Brush(0x00FFFFFFu)),
                Set(TemplatedControl.BorderBrushProperty, Brush(0x00FFFFFFu)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6d)));
            // Hover uses the SurfacePressedColor resource and keeps the border at alpha 0, so no
            // outline appears on hover.
            Add(x => x.OfType<Button>().Class("CustomUrlInlinePasteButton").Class(":pointerover"),
                Set(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor")),
                Set(TemplatedControl.BorderBrushProperty, Brush(0x00FFFFFFu)));
            // Added after the hover style, so while the button is pressed (and usually also
            // hovered) the SurfaceHoverColor background wins.
            Add(x => x.OfType<Button>().Class("CustomUrlInlinePasteButton").Class(":pressed"),
                Set(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverColor")));
            // The paste icon is drawn by stroke only: round caps and joins, width 1.9, and a fill
            // with alpha 0.
            Add(x => x.OfType<Path>().Class("CustomUrlPasteIconPath"),
                Set(Shape.StrokeProperty, Resource("TextSecondaryColor")),
                Set(Shape.StrokeThicknessProperty, 1.9d),
                Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
                Set(Shape.StrokeJoinProperty, PenLineJoin.Round),
                Set(Shape.FillProperty, Brush(0x00FFFFFFu)));
            // Descendant selector that recolours the icon when its enclosing paste button is
            // hovered; added after the plain icon style, so the TextPrimaryColor stroke overrides
            // TextSecondaryColor.
            Add(x => x.OfType<Button>().Class("CustomUrlInlinePasteButton").Class(":pointerover").Descendant().OfType<Path>().Class("CustomUrlPasteIconPath"),
                Set(Shape.StrokeProperty, Resource("TextPrimaryColor")));

            // Close button
            Add(x => x.OfType<Button>().Class("CustomUrlCloseButton"),
                Set(Layoutable.MinWidthProperty, 32d),
                Set(Layoutable.WidthProperty, 32d),
                Set(Layoutable.MinHeightProperty, 32d),
                Set(Layoutable.HeightProperty, 32d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0d)),
                Set(TemplatedControl.BackgroundProperty, Brush(0x00FFFFFFu)),
                Set(TemplatedControl.BorderBrushProperty, Brush(0x00FFFFFFu)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6d)),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // Only the background changes on hover; the border keeps the alpha-0 brush from the
            // base close button style.
            Add(x => x.OfType<Button>().Class("CustomUrlCloseButton").Class(":pointerover"),
                Set(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor")));
            // Colours any PathIcon inside the close button through Foreground.
            Add(x => x.OfType<Button>().Class("CustomUrlCloseButton").Descendant().OfType<PathIcon>(),
                Set(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")));

            // Publish progress
            Add(x => x.OfType<Border>().Class("CustomUrlPublishStage"),
                Set(Layoutable.WidthProperty, 284d),
                Set(Decorator.PaddingProperty, new Thickness(20d, 18d, 20d, 18d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8d)),
                Set(Border.BackgroundProperty, Brush(0xFF121B24u)),
                Set(Border.BorderBrushProperty, Brush(0xFF34475Bu)),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            // Pushes a PeekCovered stage down by 39, giving room for the peek icon that is raised
            // above its own slot by 44. Both the stage and the peek stage are 284 wide.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishStage").Class("PeekCovered"),
                Set(Layoutable.MarginProperty, new Thickness(0d, 39d, 0d, 0d)));
            // Nodes are 42-pixel circles (radius 21) at opacity 0.65 until Active or Done raises
            // it.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishNode"),
                Set(Layoutable.WidthProperty, 42d),
                Set(Layoutable.HeightProperty, 42d),
                Set(Border.CornerRadiusProperty, new CornerRadius(21d)),
                Set(Border.BackgroundProperty, Brush(0xFF182532u)),
                Set(Border.BorderBrushProperty, Resource("PrimaryColor")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Visual.OpacityProperty, 0.65d));
            // Setter opacity 1 is the Active value; while the animation attached below runs, its
            // animated opacity takes precedence over this setter.
            var activeNode = Add(x => x.OfType<Border>().Class("CustomUrlPublishNode").Class("Active"),
                Set(Visual.OpacityProperty, 1d));
            // Active nodes pulse from 0.65, the idle node opacity, up to 1 at 450 ms and back down
            // by 900 ms, repeating indefinitely.
            activeNode.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(900), 0.65d, 0.5d, 1d));
            // Done nodes sit fully opaque with literal background and border brushes; the border
            // value is shared with the Done core, line and label styles below.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishNode").Class("Done"),
                Set(Border.BackgroundProperty, Brush(0xFF143226u)),
                Set(Border.BorderBrushProperty, Brush(0xFF64E6A7u)),
                Set(Visual.OpacityProperty, 1d));
            // The 12-pixel core sits centred inside the 42-pixel node.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlPublishNodeCore"),
                Set(Layoutable.WidthProperty, 12d),
                Set(Layoutable.HeightProperty, 12d),
                Set(Shape.FillProperty, Resource("PrimaryColor")),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // A Done node's core takes the same green-family brush as its border, line and label;
            // all Done styles share 0xFF64E6A7u.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishNode").Class("Done").Descendant().OfType<Ellipse>().Class("CustomUrlPublishNodeCore"),
                Set(Shape.FillProperty, Brush(0xFF64E6A7u)));
            // A 2-pixel bar in PrimaryColor at opacity 0.25, centred vertically between nodes.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishLine"),
                Set(Layoutable.HeightProperty, 2d),
                Set(Border.BackgroundProperty, Resource("PrimaryColor")),
                Set(Visual.OpacityProperty, 0.25d),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Done lines take the shared Done brush and rise to opacity 0.9.
            Add(x => x.OfType<Border>().Class("CustomUrlPublishLine").Class("Done"),
                Set(Border.BackgroundProperty, Brush(0xFF64E6A7u)),
                Set(Visual.OpacityProperty, 0.9d));
            Add(x => x.OfType<TextBlock>().Class("CustomUrlPublishLabel"),
                Set(TextBlock.FontSizeProperty, 10d),
                Set(TextBlock.ForegroundProperty, Resource("TextSecondaryColor")),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            // Labels of completed steps take the same shared Done brush.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlPublishLabel").Class("Done"),
                Set(TextBlock.ForegroundProperty, Brush(0xFF64E6A7u)));

            // Success display
            var successPanel = Add(x => x.OfType<StackPanel>().Class("CustomUrlSuccessPanel"),
                Set(Visual.OpacityProperty, 1d));
            // One-shot fade-in from 0 to 1 over 280 ms. The default iteration count is one, and
            // FillMode.Forward keeps the final opacity of 1 once it finishes.
            successPanel.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromMilliseconds(280),
                FillMode = FillMode.Forward,
                Easing = new QuadraticEaseOut(),
                Children =
                {
                    new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                    new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                },
            });
            // Fixed 224 by 188 stage on which the aura rings, beams, portal and badge overlap.
            Add(x => x.OfType<Grid>().Class("CustomUrlSuccessStage"),
                Set(Layoutable.WidthProperty, 224d),
                Set(Layoutable.HeightProperty, 188d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            // Base ring shared by the Outer, Inner and Core variants: 176 across, stroked, opacity
            // 0.28. Each variant then overrides size, stroke or fill.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessAura"),
                Set(Layoutable.WidthProperty, 176d),
                Set(Layoutable.HeightProperty, 176d),
                Set(Shape.StrokeProperty, Brush(0xFF5FAFE0u)),
                Set(Shape.StrokeThicknessProperty, 1d),
                Set(Visual.OpacityProperty, 0.28d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Outer ring: 190 across, with a stroke brush whose alpha byte is 0x33, so it is
            // fainter than the base ring stroke.
            var outerAura = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessAura").Class("Outer"),
                Set(Layoutable.WidthProperty, 190d),
                Set(Layoutable.HeightProperty, 190d),
                Set(Shape.StrokeProperty, Brush(0x335FAFE0u)));
            // Pulses from 0.12 to 0.32 at 0.55 of 1350 ms (about 742 ms) and back, on a slower
            // cycle than the inner ring.
            outerAura.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(1350), 0.12d, 0.55d, 0.32d));
            // Inner ring: 134 across with a 2-pixel stroke and static opacity 0.44, which is
            // replaced by the pulse below while it runs.
            var innerAura = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessAura").Class("Inner"),
                Set(Layoutable.WidthProperty, 134d),
                Set(Layoutable.HeightProperty, 134d),
                Set(Shape.StrokeThicknessProperty, 2d),
                Set(Visual.OpacityProperty, 0.44d));
            // Pulses from 0.24 to 0.56 at 0.55 of 1050 ms (about 578 ms). The differing cycle
            // length from the outer ring lets the two rings drift in and out of step.
            innerAura.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(1050), 0.24d, 0.55d, 0.56d));
            // Core turns the ring into a filled 82-pixel disc by setting a fill and a stroke
            // thickness of 0.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessAura").Class("Core"),
                Set(Layoutable.WidthProperty, 82d),
                Set(Layoutable.HeightProperty, 82d),
                Set(Shape.FillProperty, Brush(0xFF182B34u)),
                Set(Shape.StrokeThicknessProperty, 0d),
                Set(Visual.OpacityProperty, 0.38d));
            // Base beam: a 92 by 2 bar with radius 1 and a semi-transparent brush, centred on the
            // stage. The numbered variants move it with margins.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBeam"),
                Set(Layoutable.WidthProperty, 92d),
                Set(Layoutable.HeightProperty, 2d),
                Set(Border.CornerRadiusProperty, new CornerRadius(1d)),
                Set(Border.BackgroundProperty, Brush(0x445FAFE0u)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // A left margin of -122 and a bottom margin of 10 move this beam to the left and
            // slightly up from the centre.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBeam").Class("One"),
                Set(Layoutable.MarginProperty, new Thickness(-122d, 0d, 0d, 10d)),
                Set(Visual.OpacityProperty, 0.58d));
            // Wider beam (124) with its own brush, raised by a bottom margin of 54.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBeam").Class("Two"),
                Set(Layoutable.WidthProperty, 124d),
                Set(Border.BackgroundProperty, Brush(0x3359AFFFu)),
                Set(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 54d)),
                Set(Visual.OpacityProperty, 0.34d));
            // Shorter beam (76) moved right by a 120 left margin; the negative bottom margin drops
            // it slightly below centre.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBeam").Class("Three"),
                Set(Layoutable.WidthProperty, 76d),
                Set(Layoutable.MarginProperty, new Thickness(120d, 0d, 0d, -18d)),
                Set(Visual.OpacityProperty, 0.34d));
            // 98 across with radius 49 gives a circular portal, with a soft box shadow around it.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessPortal"),
                Set(Layoutable.WidthProperty, 98d),
                Set(Layoutable.HeightProperty, 98d),
                Set(Border.CornerRadiusProperty, new CornerRadius(49d)),
                Set(Border.BackgroundProperty, Brush(0xFF101F27u)),
                Set(Border.BorderBrushProperty, Brush(0xFF6BBFE8u)),
                Set(Border.BorderThicknessProperty, new Thickness(1.5d)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 0 24 0 #2459AFFF")));
            // The glow disc (82) and logo (76) are both centred and smaller than the 98 portal, so
            // they sit inside it.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessPortalGlow"),
                Set(Layoutable.WidthProperty, 82d),
                Set(Layoutable.HeightProperty, 82d),
                Set(Shape.FillProperty, Brush(0x185FAFE0u)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            Add(x => x.OfType<Image>().Class("CustomUrlSuccessLogo"),
                Set(Layoutable.WidthProperty, 76d),
                Set(Layoutable.HeightProperty, 76d),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // A 34-pixel circular badge aligned to the bottom right of its container, then pulled
            // inwards by 55 from the right and 42 from the bottom.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBadge"),
                Set(Layoutable.WidthProperty, 34d),
                Set(Layoutable.HeightProperty, 34d),
                Set(Border.CornerRadiusProperty, new CornerRadius(17d)),
                Set(Border.BackgroundProperty, Brush(0xFF10241Fu)),
                Set(Border.BorderBrushProperty, Brush(0xFF86D8B6u)),
                Set(Border.BorderThicknessProperty, new Thickness(1.5d)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom),
                Set(Layoutable.MarginProperty, new Thickness(0d, 0d, 55d, 42d)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 0 14 0 #3386D8B6")));
            // Sizes and colours the PathIcon inside the badge to 18 pixels, centred in the
            // 34-pixel circle.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessBadge").Descendant().OfType<PathIcon>(),
                Set(Layoutable.WidthProperty, 18d),
                Set(Layoutable.HeightProperty, 18d),
                Set(TemplatedControl.ForegroundProperty, Brush(0xFF8CE0BDu)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // MaxWidth 330 caps the URL box; together with the no-wrap and ellipsis settings on
            // the URL text, long URLs are shortened instead of widening the box.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessUrl"),
                Set(Layoutable.MaxWidthProperty, 330d),
                Set(Decorator.PaddingProperty, new Thickness(10d, 9d, 10d, 9d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8d)),
                Set(Border.BackgroundProperty, Brush(0xFF101922u)),
                Set(Border.BorderBrushProperty, Brush(0xFF6BBFE8u)),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 0 18 0 #2059AFFF")));
            // A corner radius of 999, far beyond half the tag height, gives fully rounded pill
            // ends whatever the text size.
            Add(x => x.OfType<Border>().Class("CustomUrlSuccessLiveTag"),
                Set(Decorator.PaddingProperty, new Thickness(7d, 3d, 7d, 3d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(999d)),
                Set(Border.BackgroundProperty, Brush(0xFF122833u)),
                Set(Border.BorderBrushProperty, Brush(0x3C6BBFE8u)),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            Add(x => x.OfType<TextBlock>().Class("CustomUrlSuccessLiveTagText"),
                Set(TextBlock.FontSizeProperty, 9d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Brush(0xFFA9DDF2u)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // NoWrap plus CharacterEllipsis keeps the URL on one line and cuts it with an ellipsis
            // when it exceeds the available width.
            Add(x => x.OfType<TextBlock>().Class("CustomUrlSuccessUrlText"),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, Resource("TextPrimaryColor")),
                Set(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Base spark: a 7-pixel dot at opacity 0.48 that the numbered variants animate and in
            // part recolour.
            Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessSpark"),
                Set(Layoutable.WidthProperty, 7d),
                Set(Layoutable.HeightProperty, 7d),
                Set(Shape.FillProperty, Brush(0xFF7EC8E8u)),
                Set(Visual.OpacityProperty, 0.48d));
            // Style without setters that exists only to carry this spark's animation.
            var sparkOne = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessSpark").Class("One"));
            // Peaks at 0.45 of 900 ms, about 405 ms.
            sparkOne.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(900), 0.16d, 0.45d, 0.7d));
            // Same 900 ms pulse as spark One, but peaking at 0.65, about 585 ms.
            var sparkTwo = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessSpark").Class("Two"));
            sparkTwo.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(900), 0.16d, 0.65d, 0.7d));
            // Spark Three also switches its fill from the base literal brush to PrimaryColor.
            var sparkThree = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessSpark").Class("Three"),
                Set(Shape.FillProperty, Resource("PrimaryColor")));
            // Peaks at 0.85, about 765 ms, the latest of the four sparks.
            sparkThree.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(900), 0.16d, 0.85d, 0.7d));
            // Spark Four is smaller (5 pixels) and also uses PrimaryColor.
            var sparkFour = Add(x => x.OfType<Ellipse>().Class("CustomUrlSuccessSpark").Class("Four"),
                Set(Layoutable.WidthProperty, 5d),
                Set(Layoutable.HeightProperty, 5d),
                Set(Shape.FillProperty, Resource("PrimaryColor")));
            // Peaks at 0.35, about 315 ms. With all four sparks sharing 900 ms, their peaks fall
            // at 315, 405, 585 and 765 ms, so they flash one after another rather than together.
            sparkFour.Animations.Add(OpacityPulse(TimeSpan.FromMilliseconds(900), 0.16d, 0.35d, 0.7d));
        }
    }
}
