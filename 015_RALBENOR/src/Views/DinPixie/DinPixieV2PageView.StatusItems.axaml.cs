/*
 * Builds in code the item template and items panel for a list of status entries. Each entry
 * becomes a horizontal row holding a name label, a dot and a detail text, bound to the item's
 * Name, IsHealthy, StatusText and StatusDetail. Both templates are static, so all instances of the
 * view share them, but each template call builds new controls.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Reactive;
using RALBENOR.Controls;
using RALBENOR.Models.DinPixieV2;
using RALBENOR.Services.DinPixieV2;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2PageView : UserControl
{
    /// <summary>
    /// The template ignores both its arguments, so the row's bindings resolve against the
    /// DataContext that the items control gives the row.
    /// </summary>
    private static readonly FuncDataTemplate<object> StatusItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateStatusItem());

    private static readonly FuncTemplate<Panel?> StatusItemsPanelTemplate =
        new FuncTemplate<Panel?>(CreateStatusItemsPanel);

    private static Control CreateStatusItem()
    {
        var row = new StackPanel
        {
            Margin = new Thickness(0, 11, 0, 11),
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        label[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("UiFont");
        label[!TextBlock.TextProperty] = new Binding("Name");
        row.Children.Add(label);

        var dot = new Ellipse();
        dot.Classes.Add("dot");
        // The dot carries the "warn" class while IsHealthy is false, and styles for that class
        // decide its look.
        dot.BindClass("warn", new Binding("!IsHealthy"), null);
        row.Children.Add(dot);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        detail[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("UiFont");
        detail[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Tertiary.Brush");
        detail[!TextBlock.TextProperty] = new Binding("StatusText");
        // The longer StatusDetail text appears only as a tooltip on the short status text.
        detail[!ToolTip.TipProperty] = new Binding("StatusDetail");
        row.Children.Add(detail);

        return row;
    }

    private static Panel? CreateStatusItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value override this 8-pixel spacing.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
