/*
 * Builds the templates for a row of mode toggle buttons: a uniform grid whose column count comes
 * from the number of available modes, and one small toggle button per mode item that selects it
 * through the enclosing list's command.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow : Window
{
    private static readonly FuncTemplate<Panel?> ModeButtonsPanelTemplate = new(() =>
    {
        var grid = new UniformGrid();
        // The converter turns AvailableModes.Count into the column count.
        grid.Bind(
            UniformGrid.ColumnsProperty,
            new Binding("AvailableModes.Count") { Converter = ModeButtonColumns.FromCount }
        );
        return grid;
    });

    private static readonly FuncDataTemplate<object> ModeButtonTemplate = new((item, scope) =>
    {
        var button = new RalbenorButton
        {
            Margin = new Thickness(5d, 2d, 5d, 2d),
            FontSize = 12d,
        };
        AutomationProperties.SetAutomationId(button, "Attributes.Wheel.Mode");
        button.Classes.Add("sm");
        // Each button's data context is its mode item, so the command is looked up on the
        // enclosing ItemsControl's data context.
        button.Bind(
            RalbenorButton.CommandProperty,
            new Binding("$parent[ItemsControl].DataContext.SelectModeCommand")
        );
        // An empty binding passes the mode item itself as the parameter.
        button.Bind(RalbenorButton.CommandParameterProperty, new Binding());
        // TwoWay lets a click write the toggle state back to IsSelected.
        button.Bind(
            RalbenorButton.IsToggledProperty,
            new Binding("IsSelected") { Mode = BindingMode.TwoWay }
        );
        button.Mode = RalbenorButtonMode.Toggle;
        button.Bind(RalbenorButton.TextProperty, new Binding("Name"));
        return button;
    });
}
