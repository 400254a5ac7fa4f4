/*
 * Shares two static templates for an items list: a horizontal panel spaced 4 apart, and a rounded
 * badge showing each item with theme-driven font and brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace RALBENOR.Pages.Controls;

public partial class UpdatesControl : UserControl
{
    private static readonly FuncTemplate<Panel?> BadgesPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    private static readonly FuncDataTemplate<object> BadgeTemplate = new((_, _) =>
    {
        var text = new TextBlock { FontSize = 10 };
        text[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("UiFont");
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Secondary.Brush");
        // An empty Binding binds to the data context itself, so each item's own value becomes the
        // badge text.
        text[!TextBlock.TextProperty] = new Binding();

        // A radius of 50 far exceeds the badge's small height, giving fully rounded pill ends.
        var border = new Border
        {
            Padding = new Thickness(8, 2, 8, 2),
            CornerRadius = new CornerRadius(50),
            Child = text
        };
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("Surface.Elevated.Brush");
        return border;
    });
}
