/*
 * Builds two control templates in code: a numeric-entry template in which a ButtonSpinner wraps a
 * TextBox, and a vertical slider template in which a Track holds two RepeatButtons and a Thumb.
 * Each builder uses the service provider only to look up an INameScope and register the PART_
 * names the owning controls search for. Most properties are either set at template priority or
 * forwarded from the templated parent through BindToTemplatedParent. The slider's button and thumb
 * visuals come from the three small builders below, each wrapped in a FuncControlTemplate so it is
 * built again every time that template is applied.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml {
    public partial class StylesLoader {
        private partial class StyleFactories {
            public static Object BuildButtonSpinner(IServiceProvider serviceProvider) {
                // When the provider is null or has no INameScope, the Register calls below are
                // skipped, but each part's Name is still set.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                var spinner = new ButtonSpinner();
                spinner.Name = "PART_Spinner";
                nameScope?.Register("PART_Spinner", spinner);
                spinner.SetValue(Layoutable.MinWidthProperty, 0d, BindingPriority.Template);
                spinner.SetValue(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d), BindingPriority.Template);
                spinner.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                spinner.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
                // These bindings pass spin, brush, border, corner and button-placement settings
                // from the NumericUpDown to the spinner, so the spinner draws the control's outer
                // chrome.
                BindToTemplatedParent(spinner, ButtonSpinner.AllowSpinProperty, NumericUpDown.AllowSpinProperty);
                BindToTemplatedParent(spinner, TemplatedControl.BackgroundProperty, TemplatedControl.BackgroundProperty);
                BindToTemplatedParent(spinner, TemplatedControl.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                BindToTemplatedParent(spinner, TemplatedControl.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                BindToTemplatedParent(spinner, ButtonSpinner.ButtonSpinnerLocationProperty, NumericUpDown.ButtonSpinnerLocationProperty);
                BindToTemplatedParent(spinner, TemplatedControl.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
                // Only the spinner leaves the tab order; the text box inside it can still take
                // keyboard focus.
                spinner.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
                BindToTemplatedParent(spinner, ButtonSpinner.ShowButtonSpinnerProperty, NumericUpDown.ShowButtonSpinnerProperty);

                var textBox = new TextBox();
                spinner.Content = textBox;
                textBox.Name = "PART_TextBox";
                nameScope?.Register("PART_TextBox", textBox);
                textBox.SetValue(Layoutable.MinWidthProperty, 20d, BindingPriority.Template);
                textBox.SetValue(Layoutable.MarginProperty, new Thickness(4d, 4d, 4d, 4d), BindingPriority.Template);
                BindToTemplatedParent(textBox, TemplatedControl.PaddingProperty, TemplatedControl.PaddingProperty);
                BindToTemplatedParent(textBox, TextBox.HorizontalContentAlignmentProperty, NumericUpDown.HorizontalContentAlignmentProperty);
                BindToTemplatedParent(textBox, TextBox.VerticalContentAlignmentProperty, NumericUpDown.VerticalContentAlignmentProperty);
                textBox.SetValue(TextBox.AcceptsReturnProperty, false, BindingPriority.Template);
                BindToTemplatedParent(textBox, TemplatedControl.BackgroundProperty, TemplatedControl.BackgroundProperty);
                // A zero border keeps the text box from drawing a second frame inside the spinner,
                // which already uses the parent's BorderThickness.
                textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d), BindingPriority.Template);
                // Inner left and right content are resolved by property name on the templated
                // parent, through a Binding at template priority rather than a TemplateBinding.
                AvaloniaObjectExtensions.Bind(textBox, TextBox.InnerLeftContentProperty, new Binding(nameof(NumericUpDown.InnerLeftContent))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Priority = BindingPriority.Template
                });
                AvaloniaObjectExtensions.Bind(textBox, TextBox.InnerRightContentProperty, new Binding(nameof(NumericUpDown.InnerRightContent))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Priority = BindingPriority.Template
                });
                BindToTemplatedParent(textBox, TextBox.IsReadOnlyProperty, NumericUpDown.IsReadOnlyProperty);
                textBox.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);
                BindToTemplatedParent(textBox, TextBox.TextProperty, NumericUpDown.TextProperty);
                BindToTemplatedParent(textBox, TextBox.TextAlignmentProperty, NumericUpDown.TextAlignmentProperty);
                textBox.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap, BindingPriority.Template);
                BindToTemplatedParent(textBox, TextBox.WatermarkProperty, NumericUpDown.WatermarkProperty);

                // The spinner is the template root, and the text box is reachable only as its
                // content.
                return spinner;
            }

            public static Object BuildSliderTrack(IServiceProvider serviceProvider) {
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                // The grid has no rows or columns, so the rail and the track share one cell, and
                // the rail, added first, is drawn beneath the track.
                var grid = new Grid();

                var rail = new Border();
                grid.Children.Add(rail);
                // The rail is a 4-wide centred strip whose background follows the
                // Surface.Elevated.Brush resource.
                rail.SetValue(Layoutable.WidthProperty, 4d, BindingPriority.Template);
                rail.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                rail.Bind(Border.BackgroundProperty, rail.GetResourceObservable("Surface.Elevated.Brush"), BindingPriority.Template);
                rail.SetValue(Border.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d), BindingPriority.Template);

                var track = new Track();
                grid.Children.Add(track);
                track.Name = "PART_Track";
                nameScope?.Register("PART_Track", track);
                BindToTemplatedParent(track, Track.IsDirectionReversedProperty, Slider.IsDirectionReversedProperty);
                BindToTemplatedParent(track, Track.MaximumProperty, RangeBase.MaximumProperty);
                BindToTemplatedParent(track, Track.MinimumProperty, RangeBase.MinimumProperty);
                // Orientation is fixed rather than bound, so the track lays out vertically even if
                // the Slider's Orientation differs.
                track.SetValue(Track.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                // TwoWay lets thumb drags and button presses on the track write back to the
                // Slider's Value, while range and direction only flow in from the parent.
                AvaloniaObjectExtensions.Bind(track, Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });

                var decreaseButton = new RepeatButton();
                // The buttons are handed to the track through its properties, not added as
                // children, so the track places them on either side of the thumb.
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);
                decreaseButton.Name = "PART_DecreaseButton";
                nameScope?.Register("PART_DecreaseButton", decreaseButton);
                // A non-focusable button does not take focus away from the slider when it is
                // pressed.
                decreaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                // The lambda captures serviceProvider, but BuildSecondaryBorder never reads it, so
                // each press area gets a plain border with no name registration.
                decreaseButton.SetValue(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => (Control)BuildSecondaryBorder(serviceProvider)), BindingPriority.Template);

                var increaseButton = new RepeatButton();
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);
                increaseButton.Name = "PART_IncreaseButton";
                nameScope?.Register("PART_IncreaseButton", increaseButton);
                increaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                increaseButton.SetValue(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => (Control)BuildWhiteBorder(serviceProvider)), BindingPriority.Template);

                // The thumb gets no name and is not registered, so only the track refers to it.
                var thumb = new Thumb();
                track.SetValue(Track.ThumbProperty, thumb, BindingPriority.Template);
                thumb.SetValue(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => (Control)BuildDotEllipse(serviceProvider)), BindingPriority.Template);

                return grid;
            }

            public static Object BuildSecondaryBorder(IServiceProvider serviceProvider) {
                var border = new Border();
                border.SetValue(Layoutable.WidthProperty, 4d, BindingPriority.Template);
                // A top margin of -4 makes this 4-wide bar reach 4 units above its layout slot.
                border.SetValue(Layoutable.MarginProperty, new Thickness(0d, -4d, 0d, 0d), BindingPriority.Template);
                border.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Text.Secondary.Brush"), BindingPriority.Template);
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d), BindingPriority.Template);
                return border;
            }

            public static Object BuildWhiteBorder(IServiceProvider serviceProvider) {
                var border = new Border();
                // This fill is a fixed brush built from a constant colour value, so unlike the
                // other parts it does not change with resources.
                border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
                return border;
            }

            public static Object BuildDotEllipse(IServiceProvider serviceProvider) {
                var ellipse = new Ellipse();
                // An 8 by 8 ellipse gives the thumb a fixed-size dot regardless of track length.
                ellipse.SetValue(Layoutable.WidthProperty, 8d, BindingPriority.Template);
                ellipse.SetValue(Layoutable.HeightProperty, 8d, BindingPriority.Template);
                ellipse.Bind(Shape.FillProperty, ellipse.GetResourceObservable("Text.Secondary.Brush"), BindingPriority.Template);
                return ellipse;
            }

            /// <summary>
            /// Wraps a TemplateBinding that reads source on the templated parent and writes it to
            /// property on target, with no mode or priority set here.
            /// </summary>
            private static void BindToTemplatedParent(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source) {
                AvaloniaObjectExtensions.Bind(target, property, new TemplateBinding(source));
            }
        }
    }
}
