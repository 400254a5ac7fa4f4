/*
 * Code-behind for a view that lists programs: the constructor attaches the supplied view model as
 * DataContext, and BuildProgramItem assembles a row control in code rather than markup. Each row
 * reaches up the tree through FromAncestor bindings to the enclosing ListBox, whose DataContext
 * supplies the rename, delete and load commands, the drop target's view model and the localized
 * strings. The row's own DataContext, the program item, supplies Name, IsActive and IsDefault.
 * CreatePill builds the small status badges placed in a row's action area.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Behaviors;
using RALBENOR.Data;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using Icon = Projektanker.Icons.Avalonia.Icon;

namespace RALBENOR.Pages;

public partial class ProgramUserControl : UserControl
{
    public ProgramUserControl(IBanksProgramsViewModel viewModel)
    {
        InitializeComponent();
        // Bindings created by InitializeComponent resolve against this view model once it becomes
        // the DataContext.
        DataContext = viewModel;
        MessageBusManager.Instance.OnMessage<BankImportResultMessage>().Subscribe(message =>
        {
            if (message.Sender?.GetType() != GetType())
            {
                return;
            }
        });
    }

    private static Control BuildProgramItem()
    {
        // The non-null background makes empty parts of the row hit-testable, so clicks and drops
        // land anywhere in it. The star column gives the list item the remaining width, and the
        // Auto column is sized to the load button.
        var grid = new Grid
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        DragDrop.SetAllowDrop(grid, true);

        var dropBehavior = new ShowListItemDropBehavior();
        // The drop behavior works with the list's view model rather than the row item, so its
        // ViewModel comes from the ListBox's DataContext.
        dropBehavior.Bind(ShowListItemDropBehavior.ViewModelProperty, FromAncestor(typeof(ListBox), "DataContext", BindingMode.OneWay));
        Interaction.GetBehaviors(grid).Add(dropBehavior);

        var listItem = new RalbenorListItem { Cursor = new Cursor(StandardCursorType.Hand) };
        grid.Children.Add(listItem);
        Grid.SetColumn(listItem, 0);
        // Selection state is mirrored from the hosting ListBoxItem so the custom item can show its
        // selected look.
        listItem.Bind(RalbenorListItem.IsSelectedProperty, FromAncestor(typeof(ListBoxItem), "IsSelected"));
        listItem.Bind(RalbenorListItem.TextProperty, new Binding("Name"));
        listItem.Bind(RalbenorListItem.RenameRequestCommandProperty, FromAncestor(typeof(ListBox), "DataContext.ProgramList.RenameCommand"));
        // An empty Binding passes the row's own DataContext, the program item, as the command
        // parameter; the delete parameter below works the same way.
        listItem.Bind(RalbenorListItem.RenameRequestCommandParameterProperty, new Binding());
        listItem.Bind(RalbenorListItem.DeleteCommandProperty, FromAncestor(typeof(ListBox), "DataContext.ProgramList.DeleteCommand"));
        listItem.Bind(RalbenorListItem.DeleteCommandParameterProperty, new Binding());
        listItem.Bind(RalbenorListItem.IsDeleteLockedProperty, FromAncestor(typeof(ListBox), "DataContext.IsDeleteLocked", BindingMode.OneWay));
        // Deletion is unavailable for the active program, while IsDeleteLocked comes from the list
        // view model and applies to every row.
        listItem.Bind(RalbenorListItem.IsDeleteUnavailableProperty, new Binding("IsActive", BindingMode.OneWay));
        listItem.Bind(RalbenorListItem.DeleteUnavailableReasonProperty, FromAncestor(typeof(ListBox), "DataContext.Strings.DeleteUnavailableReason", BindingMode.OneWay));
        listItem.Bind(RalbenorListItem.RenameTextProperty, FromAncestor(typeof(ListBox), "DataContext.Strings.Rename", BindingMode.OneWay));
        listItem.Bind(RalbenorListItem.DeleteTextProperty, FromAncestor(typeof(ListBox), "DataContext.Strings.Delete", BindingMode.OneWay));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        listItem.Actions = actions;
        actions.Children.Add(CreatePill("fa-solid fa-play", 10, "Text.Primary.Brush", "IsActive", "DataContext.Strings.Active"));
        actions.Children.Add(CreatePill("fa-solid fa-star", 9, "State.Warning.Brush", "IsDefault", "DataContext.Strings.Default"));

        var loadButton = new RalbenorButton();
        grid.Children.Add(loadButton);
        Grid.SetColumn(loadButton, 1);
        loadButton.Margin = new Thickness(8, 0, 0, 0);
        loadButton.Classes.Add("sm");
        loadButton.FontSize = 12;
        AutomationProperties.SetAutomationId(loadButton, "Shows.Load");
        loadButton.Bind(RalbenorButton.CommandProperty, FromAncestor(typeof(ListBox), "DataContext.ProgramCommands.LoadCommand"));
        loadButton.Icon = "fa-solid fa-folder-open";
        loadButton.Bind(RalbenorButton.TextProperty, FromAncestor(typeof(ListBox), "DataContext.Strings.Load", BindingMode.OneWay));
        loadButton.Bind(ToolTip.TipProperty, FromAncestor(typeof(ListBox), "DataContext.Strings.LoadTooltip", BindingMode.OneWay));
        // The button shows only on a selected row whose program is not active. For a selected
        // active row the second input is false, so And yields false and the button hides.
        loadButton.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                FromAncestor(typeof(ListBoxItem), "IsSelected"),
                new Binding("!IsActive")
            }
        });

        return grid;
    }

    private static Border CreatePill(string iconValue, double iconSize, string iconBrushKey, string visibilityPath, string textPath)
    {
        var pill = new Border();
        pill.Classes.Add("row-pill");
        // The "on-selected-row" class is set while the enclosing RalbenorListItem is selected, so
        // styles can restyle pills on the selected row.
        pill.BindClass("on-selected-row", FromAncestor(typeof(RalbenorListItem), "IsSelected"), null);
        pill.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        pill.Child = content;

        var icon = new Icon { FontSize = iconSize, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(icon);
        // Resource observables keep the brush and font current when the resource behind the key
        // changes, for example on a theme switch.
        icon.Bind(Icon.ForegroundProperty, icon.GetResourceObservable(iconBrushKey));
        icon.Value = iconValue;

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(label);
        label.Bind(TextBlock.FontFamilyProperty, label.GetResourceObservable("UiFont"));
        label.FontSize = 10;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Text.Primary.Brush"));
        // textPath is resolved against the ListBox, so callers pass paths such as
        // DataContext.Strings.Active.
        label.Bind(TextBlock.TextProperty, FromAncestor(typeof(ListBox), textPath, BindingMode.OneWay));

        return pill;
    }

    /// <summary>
    /// Builds a binding whose source is the nearest ancestor of the given type, so the path starts
    /// at that ancestor. The mode defaults to the target property's default binding mode.
    /// </summary>
    private static Binding FromAncestor(Type ancestorType, string path, BindingMode mode = BindingMode.Default) =>
        new(path, mode)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
        };
}
