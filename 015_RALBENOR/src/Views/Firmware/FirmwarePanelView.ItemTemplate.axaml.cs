/*
 * Builds in code the visual tree for one firmware list entry: a bordered row whose grid holds an
 * icon tile, a title and description stack, and a small action button. Every value shown comes
 * from bindings to the entry's DataContext, and colours come from dynamic resources. Each call
 * returns a fresh, independent tree.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using RALBENOR.Avalonia.Views.Controls;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Views.Firmware;

public partial class FirmwarePanelView : UserControl
{
    private class FirmwareItemTemplate
    {
        /// <summary>
        /// Returns the root Border as an object, so each call gives its caller a separate tree.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            // A dynamic resource lookup, unlike a one-time read, updates the brush when the theme
            // resources change.
            root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Surface.Primary.Brush"));

            // Auto, star, Auto columns keep the icon and button at natural width and give the text
            // column whatever space remains.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10
            };
            root.Child = grid;

            var iconBorder = new Border
            {
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetColumn(iconBorder, 0);
            iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface.Light.Brush"));
            grid.Children.Add(iconBorder);

            var icon = new Icon
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            // A relative path binding resolves against the DataContext inherited from the hosting
            // item, so any item exposing Icon works.
            icon.Bind(Icon.ValueProperty, new Binding("Icon"));
            iconBorder.Child = icon;

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var titleText = new TextBlock
            {
                FontSize = 12
            };
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            textPanel.Children.Add(titleText);

            // Ellipsis trimming keeps a long description on one line inside the star column
            // instead of pushing the button out.
            var detailText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
            detailText.Bind(TextBlock.TextProperty, new Binding("Description"));
            textPanel.Children.Add(detailText);

            var actionButton = new RalbenorButton
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionButton, 2);
            // Binding AutomationId per item gives each row's button its own identifier for UI
            // automation.
            actionButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            // The "sm" class lets styles targeting that class size the button.
            actionButton.Classes.Add("sm");
            actionButton.Bind(RalbenorButton.CommandProperty, new Binding("Command"));
            actionButton.Bind(RalbenorButton.TextProperty, new Binding("ActionText"));
            grid.Children.Add(actionButton);

            // Only the root is returned; the other controls are reachable through its Child chain.
            return root;
        }
    }
}
