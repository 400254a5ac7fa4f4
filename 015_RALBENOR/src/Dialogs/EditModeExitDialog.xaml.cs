/*
 * Builds, in code, the visual tree for one object group of the edit mode exit dialog: a header
 * strip over a list of attribute rows. All content comes from bindings to the group's data
 * context, so the method itself holds no state. The expand toggle writes IsGroupExpanded back to
 * the data context, and the row list's visibility reads that same property, which is how
 * collapsing hides the rows. The group checkbox writes GroupKeepChange back the same way.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Threading;
using DynamicData;
using RALBENOR.Avalonia.Views.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace RALBENOR.Dialogs;

/// <summary>
/// Exit summary for Edit mode: changed attributes grouped by object. The group
/// header carries a "keep changes" checkbox for the whole group at once.
/// </summary>
public partial class EditModeExitDialog : Window
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Builds one object group: a header with the expand chevron, the group
        /// "keep" checkbox, the track summary and the change count, followed by
        /// the group's attribute rows, which are shown only while the group is
        /// expanded.
        /// </summary>
        public static object BuildGroupView(IServiceProvider serviceProvider)
        {
            // The outer vertical panel stacks the header above the rows, so rows always appear
            // directly under their own header.
            var panel = new StackPanel();

            var header = new Border();
            panel.Children.Add(header);
            // A dynamic resource is looked up at runtime and follows later changes to that
            // resource, such as a theme switch, rather than fixing the brush once.
            header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Primary.Brush"));
            header.Padding = new Thickness(24.0, 5.0, 24.0, 5.0);

            var grid = new Grid();
            header.Child = grid;
            // The columns are auto, auto, star and auto, so the summary text takes all leftover
            // width and pushes the count pill to the right edge.
            var columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Capacity = 4;
            columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions = columnDefinitions;

            var expandToggle = new ToggleButton();
            grid.Children.Add(expandToggle);
            AutomationProperties.SetAutomationId(expandToggle, "ExitDialog.Group.Expand");
            expandToggle.Classes.Add("chevron");
            Grid.SetColumn(expandToggle, 0);
            expandToggle.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            // Two-way mode makes clicking the chevron update IsGroupExpanded on the data context,
            // which in turn drives the rows' visibility below.
            expandToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGroupExpanded") { Mode = BindingMode.TwoWay });

            var chevron = new Path();
            expandToggle.Content = chevron;
            chevron.Width = 9.0;
            chevron.Height = 6.0;
            // The path draws a downward V inside the 9 by 6 box: from (0,0) down to the centre
            // point (4.5,4.5) and back up to (9,0).
            chevron.Data = Geometry.Parse("M 0 0 L 4.5 4.5 L 9 0");
            chevron.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            chevron.StrokeThickness = 1.5;
            chevron.StrokeLineCap = PenLineCap.Round;
            chevron.StrokeJoin = PenLineJoin.Round;

            var keepCheckBox = new RalbenorCheckBox();
            grid.Children.Add(keepCheckBox);
            AutomationProperties.SetAutomationId(keepCheckBox, "ExitDialog.Group.Keep");
            Grid.SetColumn(keepCheckBox, 1);
            keepCheckBox.Classes.Add("filled");
            keepCheckBox.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            // Two-way mode pushes the group checkbox state into GroupKeepChange, so one click sets
            // the keep choice for the whole group.
            keepCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("GroupKeepChange") { Mode = BindingMode.TwoWay });
            keepCheckBox.VerticalAlignment = VerticalAlignment.Center;

            var summaryText = new TextBlock();
            grid.Children.Add(summaryText);
            Grid.SetColumn(summaryText, 2);
            summaryText.Bind(TextBlock.TextProperty, new Binding("GroupTrackSummary"));
            summaryText.FontSize = 11.0;
            summaryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            summaryText.VerticalAlignment = VerticalAlignment.Center;

            var countPill = new Border();
            grid.Children.Add(countPill);
            Grid.SetColumn(countPill, 3);
            countPill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Light.Brush"));
            // A radius of 100 is far more than half the pill's height, so the ends become full
            // semicircles whatever the label length.
            countPill.CornerRadius = new CornerRadius(100.0, 100.0, 100.0, 100.0);
            countPill.Padding = new Thickness(10.0, 4.0, 10.0, 4.0);
            countPill.VerticalAlignment = VerticalAlignment.Center;

            var countText = new TextBlock();
            countPill.Child = countText;
            countText.Bind(TextBlock.TextProperty, new Binding("GroupCountLabel"));
            countText.FontSize = 10.0;
            countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));

            var rows = new ItemsControl();
            panel.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // Reads the same IsGroupExpanded value the chevron writes, so collapsing the group
            // hides all of its rows together.
            rows.Bind(Visual.IsVisibleProperty, new Binding("IsGroupExpanded"));
            // Each AttributeChangeRow item gets its control by calling k with the same service
            // provider this method received, and the result is cast to Control.
            rows.ItemTemplate = new FuncDataTemplate<AttributeChangeRow>((_, _) => (Control)k(serviceProvider));

            // The panel is returned as object, so the caller must cast it to use it as a control.
            return panel;
        }
    }
}
