/*
 * Builds one wrapped, themed text row whose text comes straight from the row's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RALBENOR.Dialogs;

public partial class EditModeExitDialog : Window
{
    #region Setup Summary

    private static TextBlock CreateSetupRow()
    {
        var target = new TextBlock();
        AutomationProperties.SetAutomationId(target, "ExitDialog.SetupRow");
        // A binding with no path binds to the whole DataContext, so each item's value is the row's
        // text.
        target.Bind(TextBlock.TextProperty, new Binding());
        target.FontSize = 12;
        target.TextWrapping = TextWrapping.Wrap;
        target.Margin = new Thickness(0, 2, 0, 2);
        // A dynamic resource lookup keeps the brush updated when the resource changes, such as on
        // a theme switch.
        target.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
        return target;
    }

    #endregion
}
