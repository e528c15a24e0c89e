using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Control template body for Button.PublishModeOption: one content presenter that paints the
    /// button's own background, border and content.
    /// </summary>
    internal static class PublishModeOptionTemplate
    {
        /// <summary>
        /// The presenter must be named PART_ContentPresenter so the button registers it. Its values
        /// are bound to the templated parent at local priority, so the Fluent theme's hover and
        /// pressed rules for that part cannot repaint it; only the PublishModeOption styles decide
        /// the look.
        /// </summary>
        public static Control Build(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter"
            };

            BindToParent(presenter, ContentPresenter.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToParent(presenter, ContentPresenter.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindToParent(presenter, ContentPresenter.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            BindToParent(presenter, ContentPresenter.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
            BindToParent(presenter, ContentPresenter.PaddingProperty, TemplatedControl.PaddingProperty);
            BindToParent(presenter, ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToParent(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            BindToParent(presenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
            BindToParent(presenter, ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
            BindToParent(presenter, ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
            return presenter;
        }

        private static void BindToParent(Control target, Avalonia.AvaloniaProperty targetProperty, Avalonia.AvaloniaProperty parentProperty)
        {
            target.Bind(targetProperty, new Binding(parentProperty.Name)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                Priority = BindingPriority.LocalValue
            });
        }
    }
}
