/*
 * Builds the button-related look of the app by appending style rules, in a fixed order, to the
 * `Styles` collection it is given. A base rule for every `Button` comes first. Class and
 * pseudo-class rules follow and refine it: icon buttons, toggle actions with a three-dot busy
 * spinner, small and row actions, protection and info indicators, a publish-mode selector and a
 * quit action. Theme values come from `FindStaticResource`, which reads them once, while the rules
 * are being built, for the current theme variant. A missing key stops the whole method with an
 * exception. Later rules override earlier ones when both set the same property, so moving a rule
 * changes which value wins.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml {
    public partial class AvaloniaResources {
        /// <summary>
        /// Appends every rule straight to `styles`, so by the time it returns the collection holds
        /// them in the order they appear here. Resource keys are looked up in `styles` first, so
        /// any resources the caller needs must already be in that collection or in the application
        /// before this runs. `serviceProvider` is used only by the publish-mode option template.
        /// </summary>
        public static void PopulateButtonStyles(IServiceProvider serviceProvider, Styles styles) {
            // Each call resolves a key right away and returns the resulting object, not a live
            // reference. Editing the resource or switching the theme later does not update setters
            // that were already built. An unknown key throws here, while the rules are being
            // built, not when a control is styled.
            object? Resource(string key) => FindStaticResource(styles, key);

            // Each call returns a new binding to the `Foreground` of the nearest `Button` above
            // the target in the visual tree. Icons and text inside the button therefore follow the
            // button's foreground as it changes. That includes the animated values from the 120 ms
            // brush transition and any class colour set on the button itself.
            Binding ParentButtonForeground() => new Binding("Foreground") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            };

            // One immutable transparent brush is shared by every setter below that clears a
            // background or border.
            var transparent = new ImmutableSolidColorBrush(Colors.Transparent);
            // Shared duration for the background, foreground, border and opacity transitions in
            // the base rule. The same value is reused so that all colour changes stay in step.
            var brushDuration = TimeSpan.FromMilliseconds(120);
            // One full cycle of the busy spinner, shared by all three dot animations. The dots
            // depend on this shared value to stay in phase with each other.
            var spinnerDuration = TimeSpan.FromMilliseconds(1050);

            // Base rule for every `Button`, added first so that every later, narrower rule can
            // override it. The scale transform starts at `scale(1)` and its origin is the centre.
            // This gives the pressed rule a value to animate away from, and the button shrinks
            // toward its middle. The transitions animate changes that other rules make: brushes
            // and opacity take 120 ms and the transform takes 100 ms, all easing out.
            styles.Add(new Style(x => x.OfType<Button>()) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 72d),
                    new Setter(Layoutable.MinHeightProperty, 36d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 8)),
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.CornerRadiusProperty, Resource("CornerRadiusSmall")),
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("BorderColor")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = brushDuration, Easing = new QuadraticEaseOut() },
                        new BrushTransition { Property = TemplatedControl.ForegroundProperty, Duration = brushDuration, Easing = new QuadraticEaseOut() },
                        new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = brushDuration, Easing = new QuadraticEaseOut() },
                        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(100), Easing = new QuadraticEaseOut() },
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = brushDuration, Easing = new QuadraticEaseOut() }
                    })
                }
            });

            // While the button is pressed it scales to 98% around its centre, animated by the 100
            // ms transform transition. For example, a 100 px wide button loses 2 px, 1 px on each
            // side.
            styles.Add(new Style(x => x.OfType<Button>().Class(":pressed")) {
                Setters = {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)"))
                }
            });

            // A disabled button is dimmed to 0.86 opacity, animated over the 120 ms opacity
            // transition. The publish-mode rules further down override this value.
            styles.Add(new Style(x => x.OfType<Button>().Class(":disabled")) {
                Setters = {
                    new Setter(Visual.OpacityProperty, 0.86)
                }
            });

            // Fixed 32×32 icon button. Its minimum sizes are lowered from the base 72×36, since
            // otherwise the base minimums would keep the button wider than 32. Padding and border
            // are removed, the background is transparent and the foreground uses the secondary
            // text colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("IconButton")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 32d),
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(Layoutable.WidthProperty, 32d),
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
                }
            });

            // On hover, an icon button gets back the base surface and primary text colours. The
            // base brush transitions animate the change.
            styles.Add(new Style(x => x.OfType<Button>().Class("IconButton").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryColor"))
                }
            });

            // Toggle actions are 44 px tall with a minimum width of 76. These values replace the
            // base minimums of 72×36 because this rule comes later.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 76d),
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(Layoutable.HeightProperty, 44d)
                }
            });

            // Hover background shared by every toggle action state. The more specific Start, Live
            // and Busy hover rules repeat or extend it.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor"))
                }
            });

            // Start state of a toggle action: the button foreground becomes the active colour. The
            // label's icon inherits it through the ancestor binding in the `ToggleActionLabel`
            // rule.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Start")) {
                Setters = {
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(Layoutable.HeightProperty, 44d),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // Live state of a toggle action: the foreground becomes the danger colour in place of
            // the active or base colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Live")) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Keeps the Start foreground on hover, so the hover background change does not bring
            // back a different text colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Start").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // Sets hovered Start text directly, so that a `TextBlock` inside the button shows the
            // active colour even if its foreground comes from somewhere other than the button.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Start").Class(":pointerover").Descendant().OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // The same pinning for `PathIcon` descendants of a hovered Start button.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Start").Class(":pointerover").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // Live hover: swaps the background but keeps the danger foreground.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Live").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Sets the danger colour on text inside a hovered Live button.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Live").Class(":pointerover").Descendant().OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Sets the danger colour on icons inside a hovered Live button.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Live").Class(":pointerover").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // A Busy toggle action gets only the shared hover background. It changes no
            // foreground, so the spinner dots keep their own fill.
            styles.Add(new Style(x => x.OfType<Button>().Class("ToggleAction").Class("Busy").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor"))
                }
            });

            // Fixed 64×18 content grid, centred inside the toggle button. Content that switches,
            // such as label or spinner, keeps the same footprint, so the button does not resize.
            styles.Add(new Style(x => x.OfType<Grid>().Class("ToggleButtonContent")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 64d),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Label row of icon and text, 6 px apart and centred.
            styles.Add(new Style(x => x.OfType<StackPanel>().Class("ToggleActionLabel")) {
                Setters = {
                    new Setter(StackPanel.SpacingProperty, 6d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Label icons bind to the enclosing button's foreground. The Start and Live colours on
            // the button therefore reach the icon without rules for each state.
            styles.Add(new Style(x => x.OfType<StackPanel>().Class("ToggleActionLabel").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, ParentButtonForeground()),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Centres any text placed in the toggle content grid.
            styles.Add(new Style(x => x.OfType<Grid>().Class("ToggleButtonContent").Descendant().OfType<TextBlock>()) {
                Setters = {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // The 28×8 area holding the three spinner dots, centred in the toggle content.
            styles.Add(new Style(x => x.OfType<Grid>().Class("ToggleSpinner")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Spinner dots are 5 px circles filled with the primary text colour. They rest at 0.35
            // opacity, which matches the low keyframes, so a dot outside its peak looks the same
            // as the resting value.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("ToggleSpinnerDot")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 5d),
                    new Setter(Layoutable.HeightProperty, 5d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Shape.FillProperty, Resource("TextPrimaryColor")),
                    new Setter(Visual.OpacityProperty, 0.35)
                }
            });

            // First dot: full opacity at the start of each cycle, fading to 0.35 by cue 0.35 and
            // holding there to the end.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("ToggleSpinnerDot").Class("One")) {
                Animations = {
                    new Animation {
                        // With the 1050 ms cycle, dot One fades over the first 367.5 ms. The
                        // animation repeats for as long as the rule matches.
                        Duration = spinnerDuration,
                        IterationCount = IterationCount.Infinite,
                        Easing = new QuadraticEaseOut(),
                        Children = {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                            new KeyFrame { Cue = new Cue(0.35), Setters = { new Setter(Visual.OpacityProperty, 0.35) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 0.35) } }
                        }
                    }
                }
            });

            // Second dot: rises from 0.35 to full at cue 0.35, falls back by cue 0.7, then holds.
            // Its peak comes right as dot One finishes fading.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("ToggleSpinnerDot").Class("Two")) {
                Animations = {
                    new Animation {
                        // Dot Two peaks at 0.35 × 1050 = 367.5 ms and is back to 0.35 at 735 ms.
                        Duration = spinnerDuration,
                        IterationCount = IterationCount.Infinite,
                        Easing = new QuadraticEaseOut(),
                        Children = {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0.35) } },
                            new KeyFrame { Cue = new Cue(0.35), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                            new KeyFrame { Cue = new Cue(0.7), Setters = { new Setter(Visual.OpacityProperty, 0.35) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 0.35) } }
                        }
                    }
                }
            });

            // Third dot: rises from 0.35 to full at cue 0.7, then falls back to 0.35 at the end of
            // the cycle. Since cue 1 returns to the cue 0 value, the loop restarts without a jump.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("ToggleSpinnerDot").Class("Three")) {
                Animations = {
                    new Animation {
                        // Dot Three peaks at 0.7 × 1050 = 735 ms. The peaks move One → Two → Three
                        // and then wrap around.
                        Duration = spinnerDuration,
                        IterationCount = IterationCount.Infinite,
                        Easing = new QuadraticEaseOut(),
                        Children = {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0.35) } },
                            new KeyFrame { Cue = new Cue(0.7), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 0.35) } }
                        }
                    }
                }
            });

            // Compact button: minimum size 64×32, tighter padding and 12 px text, all overriding
            // the base values.
            styles.Add(new Style(x => x.OfType<Button>().Class("SmallAction")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 64d),
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d)
                }
            });

            // Small actions use the pressed surface colour as their hover background.
            styles.Add(new Style(x => x.OfType<Button>().Class("SmallAction").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor"))
                }
            });

            // Fixed 42×30 button for list rows, with no padding and centred vertically. Min and
            // exact sizes are both set so that the base 72 minimum cannot widen it.
            styles.Add(new Style(x => x.OfType<Button>().Class("AppRowAction")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 42d),
                    new Setter(Layoutable.WidthProperty, 42d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Row action icons are centred and use the primary text colour directly rather than
            // the button foreground.
            styles.Add(new Style(x => x.OfType<Button>().Class("AppRowAction").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryColor")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Protected row actions get the active colour on border and foreground.
            styles.Add(new Style(x => x.OfType<Button>().Class("AppRowAction").Class("Protected")) {
                Setters = {
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("ActiveColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // The icon needs its own active colour rule because the row action icon rule above
            // sets its foreground directly. The button's foreground does not reach it.
            styles.Add(new Style(x => x.OfType<Button>().Class("AppRowAction").Class("Protected").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // A non-interactive 30×30 protection badge built on `Border`. It uses a fixed literal
            // brush for its background and the active colour for its border.
            styles.Add(new Style(x => x.OfType<Border>().Class("ProtectionIndicator")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF10241Fu)),
                    new Setter(Border.BorderBrushProperty, Resource("ActiveColor")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Centres the badge icon and colours it active.
            styles.Add(new Style(x => x.OfType<Border>().Class("ProtectionIndicator").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Button form of the protection badge, with the same size, corners, background and
            // border as the `Border` version. Min sizes are set alongside the exact size to
            // override the base 72×36 minimums, and padding is removed.
            styles.Add(new Style(x => x.OfType<Button>().Class("ProtectionIndicator")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 30d),
                    new Setter(Layoutable.WidthProperty, 30d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF10241Fu)),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("ActiveColor")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // The hover background is a different fixed literal brush, animated by the base 120 ms
            // transition. The border stays the active colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("ProtectionIndicator").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF143227u)),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("ActiveColor"))
                }
            });

            // Centres the badge button's icon and gives it the active colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("ProtectionIndicator").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Right-aligned, top-aligned row of live controls with 8 px spacing.
            styles.Add(new Style(x => x.OfType<StackPanel>().Class("LiveActionStrip")) {
                Setters = {
                    new Setter(StackPanel.SpacingProperty, 8d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)
                }
            });

            // Fixed 92 px width for the stop button, with the minimum raised to match.
            styles.Add(new Style(x => x.OfType<Button>().Class("StopIconAction")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 92d),
                    new Setter(Layoutable.WidthProperty, 92d)
                }
            });

            // The stop icon uses the danger colour whatever foreground the button has.
            styles.Add(new Style(x => x.OfType<Button>().Class("StopIconAction").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Keeps the stop icon in the danger colour while hovered.
            styles.Add(new Style(x => x.OfType<Button>().Class("StopIconAction").Class(":pointerover").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Fixed 92×30 header toggle with no padding, overriding the base minimum height of 36.
            styles.Add(new Style(x => x.OfType<Button>().Class("HeaderToggleAction")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 92d),
                    new Setter(Layoutable.WidthProperty, 92d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });

            // The copy confirmation icon uses the active colour.
            styles.Add(new Style(x => x.OfType<PathIcon>().Class("CopySuccessIcon")) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ActiveColor"))
                }
            });

            // Bare 18×18 info button: transparent, with no border or padding, and minimums lowered
            // to match.
            styles.Add(new Style(x => x.OfType<Button>().Class("InfoIndicator")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 18d),
                    new Setter(Layoutable.WidthProperty, 18d),
                    new Setter(Layoutable.MinHeightProperty, 18d),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Info icons use the info colour and are centred.
            styles.Add(new Style(x => x.OfType<Button>().Class("InfoIndicator").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("InfoColor")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Shows a hover background on the otherwise transparent info button.
            styles.Add(new Style(x => x.OfType<Button>().Class("InfoIndicator").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverColor"))
                }
            });

            // Rounded frame around the publish-mode options, with 3 px padding, a fixed literal
            // background and the theme border. It is the ancestor that the disabled rules below
            // match on.
            styles.Add(new Style(x => x.OfType<Border>().Class("PublishModeShell")) {
                Setters = {
                    new Setter(Decorator.PaddingProperty, new Thickness(3)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF111820u)),
                    new Setter(Border.BorderBrushProperty, Resource("BorderColor")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Puts 2 px between the publish-mode options.
            styles.Add(new Style(x => x.OfType<StackPanel>().Class("PublishModeToggle")) {
                Setters = {
                    new Setter(StackPanel.SpacingProperty, 2d)
                }
            });

            // Each publish-mode option is 26 px tall with a minimum width of 68 and 11 px text. It
            // has a transparent background and border, and a 1 px border width, so that the
            // Selected border can appear without shifting the layout. The template replaces the
            // button's default look. The factory ignores both of its arguments and calls
            // `PublishModeOptionTemplate.Build` each time a template is instantiated.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption")) {
                Setters = {
                    new Setter(Layoutable.MinWidthProperty, 68d),
                    new Setter(Layoutable.MinHeightProperty, 26d),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 11d),
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => PublishModeOptionTemplate.Build(serviceProvider)))
                }
            });

            // Hover changes only the text colour. Background and border stay transparent.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, transparent)
                }
            });

            // The selected option shows the primary colour in text and border, and an arrow cursor
            // instead of the base hand cursor.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Class("Selected")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("PrimaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
                }
            });

            // Because it comes after the base disabled rule, this sets opacity back from 0.86 to
            // 1. A disabled option outside a disabled frame keeps full opacity.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Class(":disabled")) {
                Setters = {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // A selected option that is disabled keeps its selected colours, full opacity and
            // arrow cursor.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Class("Selected").Class(":disabled")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("PrimaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor")),
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
                }
            });

            // Hovering the selected option leaves its selected colours unchanged.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Class("Selected").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("PrimaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("PrimaryColor"))
                }
            });

            // When the surrounding frame itself is disabled, a disabled option is dimmed to 0.45
            // with secondary text. This rule is added after the option rules, so it overrides the
            // 1 they set.
            styles.Add(new Style(x => x.OfType<Border>().Class("PublishModeShell").Class(":disabled").Descendant().OfType<Button>().Class("PublishModeOption").Class(":disabled")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, transparent),
                    new Setter(Visual.OpacityProperty, 0.45)
                }
            });

            // In a disabled frame the selected option stays slightly more visible, at 0.55. The
            // hover border colour marks which option is selected.
            styles.Add(new Style(x => x.OfType<Border>().Class("PublishModeShell").Class(":disabled").Descendant().OfType<Button>().Class("PublishModeOption").Class("Selected").Class(":disabled")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("BorderHoverColor")),
                    new Setter(Visual.OpacityProperty, 0.55)
                }
            });

            // Stops hover from recolouring an option inside a disabled frame.
            styles.Add(new Style(x => x.OfType<Border>().Class("PublishModeShell").Class(":disabled").Descendant().OfType<Button>().Class("PublishModeOption").Class(":disabled").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, transparent)
                }
            });

            // The same hover suppression for the selected option, keeping its hover-colour border.
            styles.Add(new Style(x => x.OfType<Border>().Class("PublishModeShell").Class(":disabled").Descendant().OfType<Button>().Class("PublishModeOption").Class("Selected").Class(":disabled").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryColor")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("BorderHoverColor"))
                }
            });

            // Option icons bind to the enclosing button's foreground. Every option state above
            // therefore recolours the icon without its own rule.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, ParentButtonForeground()),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Option text follows the button foreground in the same way.
            styles.Add(new Style(x => x.OfType<Button>().Class("PublishModeOption").Descendant().OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, ParentButtonForeground()),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // The quit button uses the danger colour as its foreground.
            styles.Add(new Style(x => x.OfType<Button>().Class("QuitAction")) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // On hover the quit button changes its background but keeps the danger foreground.
            styles.Add(new Style(x => x.OfType<Button>().Class("QuitAction").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfacePressedColor")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Sets the danger colour directly on text inside a hovered quit button.
            styles.Add(new Style(x => x.OfType<Button>().Class("QuitAction").Class(":pointerover").Descendant().OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, Resource("DangerColor"))
                }
            });

            // Sets the danger colour directly on icons inside a hovered quit button.
            styles.Add(new Style(x => x.OfType<Button>().Class("QuitAction").Class(":pointerover").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DangerColor"))
                }
            });
        }

        /// <summary>
        /// Looks up a resource in two places: first in the given style collection, then in the
        /// application. It returns the first match or throws an exception.
        /// </summary>
        private static object? FindStaticResource(Styles styles, string key) {
            // If there is no application yet, `theme` is null and the lookup runs without a theme
            // variant.
            var theme = Application.Current?.ActualThemeVariant;
            // The collection being filled is searched first, so resources it holds take priority
            // over application-wide ones with the same key.
            if (styles.TryGetResource(key, theme, out var value)) {
                return value;
            }
            // This fallback is tried only when an application exists.
            if (Application.Current is { } application && application.TryGetResource(key, theme, out value)) {
                // `value` is reused from the first attempt, which left it unset when that lookup
                // failed.
                return value;
            }
            // The exception leaves `PopulateButtonStyles` in the middle of its work. Any rules
            // added before the failing key stay in the collection.
            throw new KeyNotFoundException($"Static resource '{key}' not found.");
        }
    }
}
