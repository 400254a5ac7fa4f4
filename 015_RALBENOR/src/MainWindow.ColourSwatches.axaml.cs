/*
 * Builds, in code, the controls for a mode selector and three colour-swatch pickers in the main
 * window. Each panel builder returns a container with no children, and each button builder returns
 * one item control whose bindings read from that item's own data context. Clicks are sent to
 * commands that live on an ancestor's data context: the nearest ItemsControl for mode buttons, and
 * the enclosing Window's FaderAttributeViewModel chain for every swatch button. All methods are
 * static and keep no state, so each call returns a fresh control.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Projektanker.Icons.Avalonia;
using Splat;
using DispatcherPriority = Avalonia.Threading.DispatcherPriority;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The column count follows AvailableModes.Count on the data context, passed through
        /// ModeButtonColumns.FromCount, so the grid reshapes when the number of modes changes.
        /// </summary>
        private static Control BuildModeButtonsPanel()
        {
            var btns = new global::Avalonia.Controls.Primitives.UniformGrid();
            // BeginInit and EndInit bracket the setup so initialisation completes only after the
            // binding is attached.
            btns.BeginInit();
            btns.Bind(
                global::Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty,
                new global::Avalonia.Data.Binding("AvailableModes.Count")
                {
                    Converter = global::RALBENOR.Avalonia.Converters.ModeButtonColumns.FromCount
                });
            btns.EndInit();
            return btns;
        }

        /// <summary>
        /// The button's DataContext is a single mode item, so its text and toggle state come from
        /// that item.
        /// </summary>
        private static Control BuildModeButton()
        {
            var btn = new global::RALBENOR.Avalonia.Views.Controls.RalbenorButton();
            btn.BeginInit();
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(btn, "Attributes.Wheel.Mode");
            btn.Margin = new global::Avalonia.Thickness(5D, 2D, 5D, 2D);
            btn.Classes.Add("sm");
            btn.FontSize = 12D;
            // The command is not on the mode item, so the "$parent[ItemsControl]" path climbs to
            // the nearest ItemsControl and reads SelectModeCommand from its DataContext.
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandProperty,
                new global::Avalonia.Data.Binding("$parent[ItemsControl].DataContext.SelectModeCommand"));
            // An empty binding path passes the whole mode item as the command parameter.
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandParameterProperty,
                new global::Avalonia.Data.Binding());
            // TwoWay lets a toggle click write back into the item's IsSelected. The swatch buttons
            // below bind IsToggled without an explicit mode.
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.IsToggledProperty,
                new global::Avalonia.Data.Binding("IsSelected")
                {
                    Mode = global::Avalonia.Data.BindingMode.TwoWay
                });
            btn.Mode = global::RALBENOR.Avalonia.Views.Controls.RalbenorButtonMode.Toggle;
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.TextProperty,
                new global::Avalonia.Data.Binding("Name"));
            btn.EndInit();
            return btn;
        }

        /// <summary>
        /// Returns an empty WrapPanel, so swatches flow onto new rows as width runs out.
        /// </summary>
        private static Control BuildGelSwatchesPanel()
        {
            var btns = new global::Avalonia.Controls.WrapPanel();
            btns.BeginInit();
            btns.EndInit();
            return btns;
        }

        /// <summary>
        /// A 28 by 28 button with zero padding holding a 24 by 24 rounded border, so the colour
        /// fills the button except for a 4-unit frame across each axis.
        /// </summary>
        private static Control BuildGelSwatch()
        {
            var btn = new global::Avalonia.Controls.Button();
            btn.BeginInit();
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(btn, "Attributes.GelSwatch");
            btn.Width = 28D;
            btn.Height = 28D;
            btn.Margin = new global::Avalonia.Thickness(2D, 2D, 2D, 2D);
            btn.Padding = new global::Avalonia.Thickness(0D, 0D, 0D, 0D);
            btn.Classes.Add("virtualColorSwatch");
            // Adds the "selected" style class while the item's IsSelected is true and removes it
            // when false; no converter is used.
            btn.BindClass("selected", new global::Avalonia.Data.Binding("IsSelected"), null);
            // FindAncestor with a Window type makes the binding resolve the command from the
            // window's DataContext, whatever ItemsControl holds the swatch. The whole
            // FaderAttributeViewModel.RgbManager.VirtualColorWheel path must exist there for a
            // command to be found.
            btn.Bind(
                global::Avalonia.Controls.Button.CommandProperty,
                new global::Avalonia.Data.Binding("DataContext.FaderAttributeViewModel.RgbManager.VirtualColorWheel.SelectSwatchCommand")
                {
                    RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(global::Avalonia.Controls.Window)
                    }
                });
            btn.Bind(
                global::Avalonia.Controls.Button.CommandParameterProperty,
                new global::Avalonia.Data.Binding());
            // The swatch shows no text, so its Name appears only as a tooltip.
            btn.Bind(ToolTip.TipProperty, new global::Avalonia.Data.Binding("Name"));
            var border = new global::Avalonia.Controls.Border();
            border.BeginInit();
            // The border becomes the button's content before it is sized, and its own EndInit runs
            // before the button's.
            btn.Content = border;
            border.Width = 24D;
            border.Height = 24D;
            border.Bind(
                global::Avalonia.Controls.Border.BackgroundProperty,
                new global::Avalonia.Data.Binding("ColorHex"));
            border.CornerRadius = new global::Avalonia.CornerRadius(3D, 3D, 3D, 3D);
            border.EndInit();
            btn.EndInit();
            return btn;
        }

        private static Control BuildMulticolourPanel()
        {
            var btns = new global::Avalonia.Controls.WrapPanel();
            btns.BeginInit();
            btns.EndInit();
            return btns;
        }

        /// <summary>
        /// Uses the same SelectSwatchCommand as the gel swatches, with the item as parameter, but
        /// shows the item's Number as text instead of a colour.
        /// </summary>
        private static Control BuildMulticolourButton()
        {
            var btn = new global::RALBENOR.Avalonia.Views.Controls.RalbenorButton();
            btn.BeginInit();
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(btn, "Attributes.Multicolour");
            btn.Width = 36D;
            btn.Margin = new global::Avalonia.Thickness(2D, 2D, 2D, 2D);
            btn.Classes.Add("xs");
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandProperty,
                new global::Avalonia.Data.Binding("DataContext.FaderAttributeViewModel.RgbManager.VirtualColorWheel.SelectSwatchCommand")
                {
                    RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(global::Avalonia.Controls.Window)
                    }
                });
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandParameterProperty,
                new global::Avalonia.Data.Binding());
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.IsToggledProperty,
                new global::Avalonia.Data.Binding("IsSelected"));
            btn.Mode = global::RALBENOR.Avalonia.Views.Controls.RalbenorButtonMode.Toggle;
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.TextProperty,
                new global::Avalonia.Data.Binding("Number"));
            btn.EndInit();
            return btn;
        }

        private static Control BuildUserColourPanel()
        {
            var btns = new global::Avalonia.Controls.WrapPanel();
            btns.BeginInit();
            btns.EndInit();
            return btns;
        }

        /// <summary>
        /// Built the same way as the multicolour button; only the automation id differs.
        /// </summary>
        private static Control BuildUserColourButton()
        {
            var btn = new global::RALBENOR.Avalonia.Views.Controls.RalbenorButton();
            btn.BeginInit();
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(btn, "Attributes.UserColour");
            btn.Width = 36D;
            btn.Margin = new global::Avalonia.Thickness(2D, 2D, 2D, 2D);
            btn.Classes.Add("xs");
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandProperty,
                new global::Avalonia.Data.Binding("DataContext.FaderAttributeViewModel.RgbManager.VirtualColorWheel.SelectSwatchCommand")
                {
                    RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(global::Avalonia.Controls.Window)
                    }
                });
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.CommandParameterProperty,
                new global::Avalonia.Data.Binding());
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.IsToggledProperty,
                new global::Avalonia.Data.Binding("IsSelected"));
            btn.Mode = global::RALBENOR.Avalonia.Views.Controls.RalbenorButtonMode.Toggle;
            btn.Bind(
                global::RALBENOR.Avalonia.Views.Controls.RalbenorButton.TextProperty,
                new global::Avalonia.Data.Binding("Number"));
            btn.EndInit();
            return btn;
        }
    }
}
