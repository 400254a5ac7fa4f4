/*
 * Builds, in code, the card that shows one group on the LED mapping page. BuildGroupItem creates a
 * RalbenorInteractiveGroup whose header, colours, tooltip and pixel list bind to the item the card
 * displays. Its rename commands, editing state, menu commands and localized strings bind instead
 * to the page's view model, reached through UserControlBinding. The header buttons and the drag
 * behaviour get their bindings through BindFromCard, which uses the card as the binding anchor.
 * Pixel cells inside the card come from BuildPixelItemsPanel and BuildPixelItem.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Behaviors;
using RALBENOR.Pages.Converters;
using RALBENOR.ViewModels;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.Views;

namespace RALBENOR.Pages;

public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
{
    /// <summary>
    /// Resolves the path against the nearest UserControl ancestor rather than the local
    /// DataContext, so a path like "DataContext.RenameGroupCommand" reaches the page's view model
    /// and not the group item. It is one-way unless a mode is given.
    /// </summary>
    private static Binding UserControlBinding(string path, BindingMode mode = BindingMode.OneWay) =>
        new Binding(path, mode)
        {
            // The logical tree also leads from a card's menu, which opens in its own popup, to the page.
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl), Tree = TreeType.Logical }
        };

    /// <summary>
    /// Builds one context-menu entry whose command and header come from the page's view model and
    /// whose command parameter is the group item.
    /// </summary>
    private static MenuItem CreateGroupMenuItem(string automationId, string commandName, string headerKey, string icon)
    {
        var menuItem = new MenuItem();
        AutomationProperties.SetAutomationId(menuItem, automationId);
        // The command name is appended to the path, so "UngroupCommand" becomes
        // "DataContext.UngroupCommand" on the page.
        menuItem.Bind(MenuItem.CommandProperty, UserControlBinding("DataContext." + commandName));
        // An empty Binding yields the menu item's inherited DataContext, so the page command
        // receives the group item the menu was opened on.
        menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        // The header key becomes an indexer path, so "Delete" gives
        // "DataContext.LocalizationStrings[Delete]", and the text follows the page's string table.
        menuItem.Bind(MenuItem.HeaderProperty, UserControlBinding("DataContext.LocalizationStrings[" + headerKey + "]"));
        menuItem.Icon = new Icon { Value = icon };
        return menuItem;
    }

    /// <summary>
    /// Header buttons and behaviours are in no tree, so their bindings resolve from the card they
    /// sit on.
    /// </summary>
    private static void BindFromCard(AvaloniaObject target, AvaloniaProperty property, IBinding binding, Control card) =>
        BindingOperations.Apply(target, property, binding.Initiate(target, property, card)!, card);

    /// <summary>
    /// Returns a new card each time it is called, with all of its bindings left unresolved until
    /// the card receives a DataContext from its list.
    /// </summary>
    private static Control BuildGroupItem()
    {
        var group = new RalbenorInteractiveGroup();
        AutomationProperties.SetAutomationId(group, "Led.Group");
        group.Bind(AutomationProperties.NameProperty, new Binding("Group.Name"));
        group.Margin = new Thickness(0);
        group.Cursor = new Cursor(StandardCursorType.Hand);
        group.HorizontalAlignment = HorizontalAlignment.Stretch;
        group.HorizontalContentAlignment = HorizontalAlignment.Center;
        group.CanHideContent = true;
        group.Bind(RalbenorInteractiveGroup.CancelHeaderEditCommandProperty, UserControlBinding("DataContext.CancelGroupRenameCommand"));
        group.Bind(RalbenorInteractiveGroup.CommitHeaderEditCommandProperty, UserControlBinding("DataContext.CommitGroupRenameCommand"));
        group.Bind(RalbenorInteractiveGroup.CustomBorderBrushProperty, new Binding("Group.SelectionBorderBrush"));
        // This is one-way, so typing in the header editor does not write back to Group.Name.
        // Renaming takes effect only through the page's commit command bound above.
        group.Bind(RalbenorInteractiveGroup.EditingHeaderTextProperty, new Binding("Group.Name", BindingMode.OneWay));
        group.GroupType = "FixtureGroups";
        group.Bind(HeaderedContentControl.HeaderProperty, new Binding("Group.Name"));
        group.Bind(RalbenorInteractiveGroup.HeaderBackgroundProperty, new Binding("Group.SelectionHeaderBackground"));
        group.Bind(RalbenorInteractiveGroup.BodyBackgroundProperty, new Binding("Group.BodyBackground"));
        group.ShowCollapseChevron = true;

        // Compares the card's own item, from the "." path, with the page's EditingGroup. The card
        // shows its header editor exactly when its item is the one being renamed.
        var isEditingBinding = new MultiBinding { Converter = ObjectsEqualMultiConverter.Instance };
        isEditingBinding.Bindings.Add(new Binding("."));
        isEditingBinding.Bindings.Add(UserControlBinding("DataContext.EditingGroup", BindingMode.Default));
        group.Bind(RalbenorInteractiveGroup.IsHeaderEditingProperty, isEditingBinding);

        var contextMenu = new ContextMenu();
        group.ContextMenu = contextMenu;
        contextMenu.Items.Add(CreateGroupMenuItem("Led.Group.Menu.Rename", "RenameGroupCommand", "Rename", "fa-solid fa-pen-to-square"));
        contextMenu.Items.Add(CreateGroupMenuItem("Led.Group.Menu.Ungroup", "UngroupCommand", "Ungroup", "fa-solid fa-object-ungroup"));
        contextMenu.Items.Add(CreateGroupMenuItem("Led.Group.Menu.Delete", "DeleteGroupCommand", "Delete", "fa-solid fa-trash"));

        var paletteButton = new HeaderButtonViewModel { FontAwesomeIcon = "fa-solid fa-palette" };
        BindFromCard(paletteButton, HeaderButtonViewModel.ToolTipProperty, UserControlBinding("DataContext.LocalizationStrings[LedOpenColorPaletteToolTip]"), group);
        paletteButton.Type = HeaderButtonType.Palette;
        group.HeaderButtons.Add(paletteButton);

        var visibilityButton = new HeaderButtonViewModel { AutomationId = "Led.Group.Visible" };
        // Resolved from the card, so the command is the page's toggle command, while the empty
        // binding on the next line supplies the card's group item as its parameter.
        BindFromCard(visibilityButton, HeaderButtonViewModel.CommandProperty, UserControlBinding("DataContext.ToggleGroupMappingCommand", BindingMode.Default), group);
        BindFromCard(visibilityButton, HeaderButtonViewModel.CommandParameterProperty, new Binding(), group);
        visibilityButton.FontAwesomeIcon = "fa-solid fa-eye";
        // ToggleState follows the item's HasVisiblePoints, and ToggledIcon supplies the alternate
        // eye-slash glyph for the toggled state.
        BindFromCard(visibilityButton, HeaderButtonViewModel.ToggleStateProperty, new Binding("HasVisiblePoints", BindingMode.OneWay), group);
        visibilityButton.ToggledIcon = "fa-solid fa-eye-slash";
        BindFromCard(visibilityButton, HeaderButtonViewModel.ToolTipProperty, UserControlBinding("DataContext.LocalizationStrings[LedToggleVisibilityToolTip]"), group);
        visibilityButton.Type = HeaderButtonType.Eye;
        group.HeaderButtons.Add(visibilityButton);

        var menuButton = new HeaderButtonViewModel { FontAwesomeIcon = "fa-solid fa-bars" };
        BindFromCard(menuButton, HeaderButtonViewModel.ToolTipProperty, UserControlBinding("DataContext.LocalizationStrings[LedMoreOptionsToolTip]"), group);
        menuButton.Type = HeaderButtonType.Menu;
        group.HeaderButtons.Add(menuButton);

        var tipPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The panel is attached as the tip before its children are added. This works because the
        // same panel instance is filled in afterwards.
        ToolTip.SetTip(group, tipPanel);

        var nameText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.Bold };
        nameText.Bind(TextBlock.TextProperty, new Binding("Group.Name", BindingMode.OneWay));
        tipPanel.Children.Add(nameText);

        var addressText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        addressText.Bind(TextBlock.TextProperty, new Binding("FormattedAddressRange", BindingMode.OneWay));
        tipPanel.Children.Add(addressText);

        var countText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        // The fixture count is formatted by the converter, which receives "LedGroupFixtureCount"
        // as its parameter, rather than being shown as a bare number.
        countText.Bind(TextBlock.TextProperty, new Binding("FixtureCount", BindingMode.OneWay)
        {
            Converter = ControlTextFormatConverter.Instance,
            ConverterParameter = "LedGroupFixtureCount"
        });
        tipPanel.Children.Add(countText);

        var dragBehavior = new ListItemDragBehavior();
        // The behaviour receives the page's view model, not the group item. The binding is
        // resolved from the card before the behaviour is attached.
        BindFromCard(dragBehavior, ListItemDragBehavior.LedMappingPageViewModelProperty, UserControlBinding("DataContext"), group);
        Interaction.GetBehaviors(group).Add(dragBehavior);

        var pixels = new ItemsControl
        {
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent
        };
        group.Content = pixels;
        // Each entry of the item's PixelIndices becomes one child of the card's body.
        pixels.Bind(ItemsControl.ItemsSourceProperty, new Binding("PixelIndices", BindingMode.OneWay));
        pixels.ItemsPanel = new FuncTemplate<Panel>(BuildPixelItemsPanel);
        // The template ignores both of its arguments and builds a fresh control for each pixel, so
        // each control binds through the DataContext that the ItemsControl gives it.
        pixels.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPixelItem());

        return group;
    }
}
