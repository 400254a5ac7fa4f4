/*
 * Adds to the fixture browser panel a click handler that opens a prepared fixture request through
 * the dialog manager taken from the app services. It also adds factory methods that build
 * boolean-to-brush converters from this control's resources. The converters differ only in which
 * resource keys map to false and true.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RALBENOR.Dialogs;
using RALBENOR.Pages.Converters;

namespace RALBENOR.Pages.Controls;

public partial class FixtureBrowserPanel : UserControl
{
    private const string FixtureRequestUri = "mailto:support@vendor.example?subject=RALBENOR%20fixture%20request";

    /// <summary>
    /// Items panel template that lays items out horizontally; the orientation is set at Template
    /// priority, so a local value still overrides it.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() =>
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    public FixtureBrowserPanel() => InitializeComponent();

    private async void RequestFixture_Click(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so any exception is caught and logged here rather than
        // escaping the handler.
        try
        {
            // Without services or a registered dialog manager, the click does nothing.
            if (App.Services?.GetService(typeof(IDialogManager)) is not IDialogManager dialogManager)
                return;

            await dialogManager.OpenUriWithPlatformBrowserAsync(FixtureRequestUri, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.Logger?.LogException(ex);
        }
    }

    private BooleanToBrushConverter CreateSurfaceConverter() =>
        CreateBrushConverter("Premium.Surface.Brush", "Surface.Primary.Brush");

    private BooleanToBrushConverter CreateBorderConverter() =>
        CreateBrushConverter("Premium.Border.Brush", "Surface.Light.Brush");

    private BooleanToBrushConverter CreateInverseBorderConverter() =>
        CreateBrushConverter("Surface.Light.Brush", "Premium.Border.Brush");

    /// <summary>
    /// FindResource returns null for a missing key, leaving that brush null.
    /// </summary>
    private BooleanToBrushConverter CreateBrushConverter(string falseBrushKey, string trueBrushKey)
    {
        var converter = new BooleanToBrushConverter();
        converter.SetValue(BooleanToBrushConverter.BrushForFalseProperty, this.FindResource(falseBrushKey));
        converter.SetValue(BooleanToBrushConverter.BrushForTrueProperty, this.FindResource(trueBrushKey));
        return converter;
    }
}
