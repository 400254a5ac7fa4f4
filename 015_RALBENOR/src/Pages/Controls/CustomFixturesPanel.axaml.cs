/*
 * Code-behind for a panel of custom fixtures that reacts to taps on its templated elements. A tap
 * on a group header flips that group's expansion state. A tap on an item hands the item to the
 * panel's view model as an edit request.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Behaviors;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models;
using RALBENOR.Utils;
using Projektanker.Icons.Avalonia;
using Button = Avalonia.Controls.Button;
using Border = Avalonia.Controls.Border;
using ColumnDefinitions = Avalonia.Controls.ColumnDefinitions;
using MenuItem = Avalonia.Controls.MenuItem;
using Orientation = Avalonia.Layout.Orientation;
using ToggleButton = Avalonia.Controls.Primitives.ToggleButton;
using TextBlock = Avalonia.Controls.TextBlock;
using TextTrimming = Avalonia.Media.TextTrimming;
using Thickness = Avalonia.Thickness;

namespace RALBENOR.Pages.Controls;

public partial class CustomFixturesPanel : UserControl
{
    public CustomFixturesPanel()
    {
        // Builds the controls declared in the matching XAML markup.
        InitializeComponent();
    }

    private void OnGroupTapped(object sender, TappedEventArgs e)
    {
        // The group comes from the tapped control's DataContext, so a tap on a control bound to
        // anything else is ignored.
        if (sender is Control { DataContext: CustomFixtureGroup group })
            group.IsExpanded = !group.IsExpanded;
    }

    private void OnItemTapped(object sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: SelectableItem<CustomFixtureV2> item }) return;
        // Exits silently when the panel is not bound to this view model type.
        if (DataContext is not ViewModels.Controls.CustomFixturesPanelViewModel vm) return;
        // The command receives the whole selectable wrapper, not the bare fixture.
        vm.EditFixtureCommand.Execute(item);
    }
}
