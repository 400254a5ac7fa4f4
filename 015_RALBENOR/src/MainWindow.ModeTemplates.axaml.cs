/*
 * Builds the controls of a mode picker in code: a uniform grid whose column count follows the
 * number of available modes, and a toggle button for each mode item that gets its command,
 * parameter, toggled state and label from bindings.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR;

public partial class MainWindow : Window
{
    internal class ModeTemplates
    {
        public static object CreateModeButtonGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // The column count is derived from AvailableModes.Count through
            // ModeButtonColumns.FromCount.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("AvailableModes.Count")
            {
                Converter = ModeButtonColumns.FromCount
            });
            return grid;
        }

        public static object CreateModeButton(IServiceProvider serviceProvider)
        {
            var button = new RalbenorButton();
            AutomationProperties.SetAutomationId(button, "Attributes.Wheel.Mode");
            button.Margin = new Thickness(5, 2, 5, 2);
            button.Classes.Add("sm");
            button.FontSize = 12;
            // The command is looked up on the enclosing ItemsControl's data context, because the
            // button's own data context is the mode item.
            button.Bind(RalbenorButton.CommandProperty, new Binding("DataContext.SelectModeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty binding passes the mode item itself as the command parameter.
            button.Bind(RalbenorButton.CommandParameterProperty, new Binding());
            // TwoWay makes toggling the button write back into the item's IsSelected.
            button.Bind(RalbenorButton.IsToggledProperty, new Binding("IsSelected")
            {
                Mode = BindingMode.TwoWay
            });
            button.Mode = RalbenorButtonMode.Toggle;
            button.Bind(RalbenorButton.TextProperty, new Binding("Name"));
            return button;
        }
    }
}
