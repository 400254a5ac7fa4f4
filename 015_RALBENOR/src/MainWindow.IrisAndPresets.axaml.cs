/*
 * Builds in code the panels and item templates that show iris modes and preset groups in the
 * attribute area. The static templates are shared by item controls. Iris modes lay out as toggle
 * buttons in a single-row grid. Preset groups stack vertically, and each group nests its own
 * ItemsControl that wraps its preset buttons. Bindings resolve against each item's data context,
 * except the iris mode command, which is read from the window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

/// <summary>
/// Partial class containing the templates of the attribute panels.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// A single row gives each iris mode an equal-width column across the panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> IrisModesPanelTemplate =
        new(() => new UniformGrid { Rows = 1 });

    private static readonly FuncDataTemplate<object> IrisModeTemplate =
        new((_, _) => CreateIrisModeButton());

    private static readonly FuncTemplate<Panel?> PresetGroupsPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 });

    private static readonly FuncDataTemplate<object> PresetGroupTemplate =
        new((_, _) => CreatePresetGroup());

    private static readonly FuncTemplate<Panel?> PresetsPanelTemplate =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static readonly FuncDataTemplate<object> PresetTemplate =
        new((_, _) => CreatePresetButton());

    private static readonly FuncTemplate<Panel?> NarrowStackPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 });

    /// <summary>
    /// Creates the toggle button of a single iris mode.
    /// </summary>
    private static RalbenorButton CreateIrisModeButton()
    {
        // The command is read from the window's data context rather than the item, so all mode
        // buttons share one SelectModeCommand. The empty binding passes the mode item itself as
        // the command parameter. IsToggled is two-way, so toggling writes IsSelected back to the
        // item.
        var button = new RalbenorButton
        {
            Margin = new Thickness(5, 0, 5, 0),
            FontSize = 12,
            [!RalbenorButton.CommandProperty] =
                new Binding("DataContext.FaderAttributeViewModel.IrisManager.SelectModeCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window)
                    }
                },
            [!RalbenorButton.CommandParameterProperty] = new Binding(),
            [!RalbenorButton.IsToggledProperty] = new Binding("IsSelected")
            {
                Mode = BindingMode.TwoWay
            },
            Mode = RalbenorButtonMode.Toggle,
            [!RalbenorButton.TextProperty] = new Binding("Name")
        };
        // Every iris mode button gets this same automation id.
        AutomationProperties.SetAutomationId(button, "Attributes.IrisMode");
        button.Classes.Add("sm");
        return button;
    }

    /// <summary>
    /// Creates the view of a preset group with its name and its presets.
    /// </summary>
    private static StackPanel CreatePresetGroup()
    {
        // Binding IsVisible to IsAvailable hides the whole group, header included, when the item
        // reports it unavailable.
        var group = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsAvailable"),
            Orientation = Orientation.Vertical
        };

        var header = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 4),
            [!TextBlock.TextProperty] = new Binding("Name")
        };
        header.Classes.Add("info");
        group.Children.Add(header);

        // This nested list inherits the group item as its data context. "Presets" is therefore
        // read from the group, and each generated button binds to its own preset.
        var presets = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Presets"),
            ItemsPanel = PresetsPanelTemplate,
            ItemTemplate = PresetTemplate
        };
        group.Children.Add(presets);

        return group;
    }

    /// <summary>
    /// Creates the button of a single preset.
    /// </summary>
    private static RalbenorButton CreatePresetButton()
    {
        // Unlike the iris mode buttons, the command comes from the preset item itself, with no
        // parameter and no toggle state.
        var button = new RalbenorButton
        {
            Margin = new Thickness(2, 2, 2, 2),
            FontSize = 12,
            [!RalbenorButton.CommandProperty] = new Binding("SelectCommand"),
            [!RalbenorButton.TextProperty] = new Binding("Name")
        };
        AutomationProperties.SetAutomationId(button, "Attributes.Preset");
        button.Classes.Add("sm");
        return button;
    }
}
