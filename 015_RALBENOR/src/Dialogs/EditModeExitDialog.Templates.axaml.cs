/*
 * Builds in code the templates the exit dialog uses: four control templates that forward a
 * templated control's background, padding and content into a Border wrapping a ContentPresenter, a
 * wrapping panel template, and a data template that turns each item into a toggle chip. The
 * templates are static readonly fields, shared by every dialog instance, but each lambda runs
 * whenever a control applies the template, so every control gets its own Border and presenter. The
 * chip data template binds to whatever item it receives and leaves colour choices to the shared
 * family converter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace RALBENOR.Dialogs
{
    /// <summary>
    /// Dialog shown when leaving layout edit mode, with a FamilyToBrush-coloured chip per affected
    /// fixture family.
    /// </summary>
    public partial class EditModeExitDialog : Window
    {
        /// <summary>
        /// One converter instance serves the chip's fill, outline, dot and text; the
        /// ConverterParameter ("fill", "border" or none) selects which brush it returns.
        /// </summary>
        private static readonly IValueConverter FamilyToBrush = new AttributeFamilyToBrushConverter();

        private static readonly IValueConverter KindToSwatchBrush = new AttributeKindToSwatchBrushConverter();

        // Slightly rounded button: background, padding, foreground and font size come from the control.
        private static readonly IControlTemplate RoundedButtonTemplate = new FuncControlTemplate<TemplatedControl>((control, scope) =>
        {
            var border = new Border();
            // TemplateBinding reads from the control the template is applied to, so changing that
            // button's Background later restyles the border live.
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            // Fixed values use Template priority, so a local value set on the part still overrides
            // them.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2.0), BindingPriority.Template);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            BindToTemplate(presenter, ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToTemplate(presenter, ContentPresenter.FontSizeProperty, TemplatedControl.FontSizeProperty);
            return border;
        });

        // Pill-shaped chip with a 1px outline.
        private static readonly IControlTemplate ChipTemplate = new FuncControlTemplate<TemplatedControl>((control, scope) =>
        {
            var border = new Border();
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1.0), BindingPriority.Template);
            // A radius of 100 is far larger than half a chip's height, so both ends render as full
            // semicircles whatever the font size.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(100.0), BindingPriority.Template);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            return border;
        });

        // Transparent, hit-testable button with vertically centred content.
        private static readonly IControlTemplate TransparentButtonTemplate = new FuncControlTemplate<TemplatedControl>((control, scope) =>
        {
            var border = new Border();
            // Alpha is zero, so nothing is drawn, but a non-null brush still lets the border
            // receive pointer hits over its whole area, padding included.
            border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            // Only vertical alignment is set, so content keeps its default horizontal placement,
            // unlike the centred variant below.
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            return border;
        });

        // Transparent, hit-testable button with centred content.
        private static readonly IControlTemplate CenteredButtonTemplate = new FuncControlTemplate<TemplatedControl>((control, scope) =>
        {
            var border = new Border();
            border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            return border;
        });

        /// <summary>
        /// A panel template for an items host: chips flow left to right and wrap onto a new row
        /// when the width runs out.
        /// </summary>
        private static readonly FuncTemplate<Panel?> ChipPanelTemplate = new FuncTemplate<Panel?>(() =>
        {
            var panel = new WrapPanel();
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        });

        // One toggle chip per fixture family: coloured dot plus label, tinted by the family colour.
        private static readonly IDataTemplate FilterChipTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var chip = new ToggleButton();
            // Every chip gets the same automation id, so UI tests must tell chips apart by their
            // content or position.
            AutomationProperties.SetAutomationId(chip, "ExitDialog.Filter");
            chip.Classes.Add("chip");
            // A right margin only, so four pixels separate neighbouring chips without padding the
            // row's start.
            chip.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
            // TwoWay writes the toggle state back to the item's IsOn, so clicking a chip updates
            // the bound data directly.
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn", BindingMode.TwoWay));
            chip.Bind(TemplatedControl.BackgroundProperty, new Binding("Family") { Converter = FamilyToBrush, ConverterParameter = "fill" });
            chip.Bind(TemplatedControl.BorderBrushProperty, new Binding("Family") { Converter = FamilyToBrush, ConverterParameter = "border" });

            var content = new StackPanel();
            chip.Content = content;
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 4.0;
            content.VerticalAlignment = VerticalAlignment.Center;

            var swatch = new Ellipse();
            content.Children.Add(swatch);
            swatch.Width = 6.0;
            swatch.Height = 6.0;
            swatch.VerticalAlignment = VerticalAlignment.Center;
            // Without a parameter, the converter's default brush colours both the dot and the
            // label text below.
            swatch.Bind(Shape.FillProperty, new Binding("Family") { Converter = FamilyToBrush });

            var label = new TextBlock();
            content.Children.Add(label);
            label.FontSize = 10.0;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new Binding("Family") { Converter = FamilyToBrush });
            label.VerticalAlignment = VerticalAlignment.Center;

            return chip;
        });

        /// <summary>
        /// Binds a template part's property to the templated parent's property, keeping each
        /// template above to one line per forwarded property.
        /// </summary>
        private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source)
        {
            target.Bind(property, new TemplateBinding(source));
        }
    }
}
