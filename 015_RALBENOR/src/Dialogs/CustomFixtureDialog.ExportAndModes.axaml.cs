/*
 * Exports a custom fixture family to a JSON file and builds the controls that show fixture modes
 * as chips. The export handler runs ExportAsync, which takes the family from the view model, asks
 * for a save path and writes the serialized array; any failure is shown in a small message window.
 * Each chip binds its state and text to its own DataContext, and reaches the hosting Window's
 * DataContext for commands.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Services;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Dialogs;

public partial class CustomFixtureDialog : Window
{
    public CustomFixtureDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void is the event-handler form; any exception thrown by ExportAsync is caught
    /// here and its message is shown to the user.
    /// </summary>
    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ExportAsync();
        }
        catch (Exception ex)
        {
            await new Window
            {
                Title = "Export Custom Fixture",
                Content = new TextBlock { Text = ex.Message, Margin = new Thickness(16) },
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog(this);
        }
    }

    private async Task ExportAsync()
    {
        if (DataContext is not CustomFixtureDialogViewModel dialogViewModel)
            return;

        var family = dialogViewModel.BuildFamily();
        // Nothing is written when the family is empty or its first entry has no name, since that
        // name becomes the suggested file name; the user gets no message.
        if (family.Length == 0 || string.IsNullOrWhiteSpace(family[0].Name))
            return;

        // The extension comes from the IAssistant service when one is registered and yields a
        // value, otherwise "femu"; the same value feeds the default extension and the filter.
        var extension = (App.g.GetService(typeof(IAssistant)) as IAssistant)?.CustomFixtureShareFileExtension ?? "femu";
        var dialog = new SaveFileDialog
        {
            Title = dialogViewModel.Localization?.FindLocalizedStringOrReturnTheKey("CustomFixtureExportTitle") ?? "Export Custom Fixture",
            DefaultExtension = extension,
            InitialFileName = family[0].Name,
            Filters = new()
            {
                new FileDialogFilter { Name = "RALBENOR Custom Fixture", Extensions = { extension } }
            }
        };

        // The scope lives until ExportAsync returns, so it covers both the save dialog and the
        // file write, and is disposed on cancel or exception too.
        using var scope = App.g.GetRequiredService<IDialogService>().BeginExternalModal();
        var path = await dialog.ShowAsync(this);
        // A null or empty path means the dialog was cancelled, so the method returns without
        // writing.
        if (string.IsNullOrEmpty(path))
            return;

        // The whole array is serialized, not only the first entry; WriteAllTextAsync replaces any
        // existing file at that path.
        var json = JsonSerializer.Serialize(family, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json);
    }

    private static Binding WindowBinding(string path)
    {
        // Example: WindowBinding("ModeCommand") yields the path "DataContext.ModeCommand" resolved
        // on the nearest ancestor Window, reaching the dialog's view model while the chip's own
        // DataContext stays on its item.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
    }

    private static Control BuildModesPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
    }

    private static Control BuildModeChip()
    {
        var border = new Border
        {
            Height = 32,
            Padding = new Thickness(10, 7, 10, 7),
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(4, 4, 4, 4)
        };
        border.Classes.Add("modeChip");
        // These style classes toggle with the ActiveMode and EmptyMode values of the chip's own
        // DataContext.
        border.BindClass("activeMode", new Binding("ActiveMode") { Mode = BindingMode.OneWay }, null!);
        border.BindClass("emptyMode", new Binding("EmptyMode") { Mode = BindingMode.OneWay }, null!);
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("Surface.Primary.Brush");
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("Surface.Light.Brush");

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        border.Child = panel;

        var modeButton = new Button();
        AutomationProperties.SetAutomationId(modeButton, "CustomFixture.Mode");
        modeButton.Classes.Add("iconButton");
        modeButton[!Button.CommandProperty] = WindowBinding("ModeCommand");
        // An empty Binding passes the chip's own DataContext as the parameter, telling the
        // window-level command which mode was clicked.
        modeButton[!Button.CommandParameterProperty] = new Binding();

        var modeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        modeText.Classes.Add("info");
        modeText[!TextBlock.TextProperty] = new Binding("DialogInfo") { Mode = BindingMode.OneWay };
        modeButton.Content = modeText;
        panel.Children.Add(modeButton);

        var removeButton = new Button { Width = 14 };
        AutomationProperties.SetAutomationId(removeButton, "CustomFixture.RemoveMode");
        removeButton.Classes.Add("iconButton");
        removeButton[!Button.CommandProperty] = WindowBinding("RemoveModeCommand");
        removeButton[!Button.CommandParameterProperty] = new Binding();
        // Enablement follows the window view model's CanRemoveMode, so it is the same for every
        // chip rather than per mode.
        removeButton[!InputElement.IsEnabledProperty] = WindowBinding("CanRemoveMode");
        var tipBinding = WindowBinding("Localization.LocalInfo.RemoveMode");
        // This text is shown when the localized path cannot be resolved.
        tipBinding.FallbackValue = "Remove mode";
        removeButton[!ToolTip.TipProperty] = tipBinding;

        var removeIcon = new Projektanker.Icons.Avalonia.Icon { FontSize = 10 };
        removeIcon[!Projektanker.Icons.Avalonia.Icon.ForegroundProperty] = new DynamicResourceExtension("Text.Tertiary.Brush");
        removeIcon.Value = "fa-solid fa-xmark";
        removeButton.Content = removeIcon;
        panel.Children.Add(removeButton);

        return border;
    }

    private static Control BuildFieldsPanel()
    {
        return new StackPanel
        {
            Spacing = 2
        };
    }
}
