/*
 * Builds the panel shown for each fixture row, as an item template over FixturePresenter items.
 * FixturePanelBuilderTemplate calls gjp.BuildFixturePanel, which calls bj.c. That method creates a
 * FixturePanel and binds its properties to the row's data context. It then adds a menu header
 * button and two context menus, one for the fixture and one for its faders. The helpers build menu
 * items whose commands and localized headers come from the nearest FixturePanel or Window found up
 * the logical tree. This lets window-level view model values reach every row.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views;

namespace CompiledAvaloniaXaml {

    /// <summary>The fixture rows' item template (FixturePanelTemplate): a panel built by gjp.bj.c per fixture.</summary>
    public sealed class FixturePanelBuilderTemplate() : FuncDataTemplate<RALBENOR.ViewModels.Show.FixturePresenter>((_, _) => (Control)gjp.BuildFixturePanel());

    public partial class gjp {

        /// <summary>
        /// c never reads its serviceProvider argument, so null is passed.
        /// </summary>
        internal static object BuildFixturePanel() => bj.c(null!);

        private partial class bj {

            public static object c(System.IServiceProvider serviceProvider) {
                // All bindings and children are set between BeginInit and the matching EndInit, so
                // the panel finishes initializing only once, with everything in place.
                FixturePanel panel = new FixturePanel();
                ((ISupportInitialize)panel).BeginInit();

                panel.Bind(FixturePanel.DeleteCommandProperty, new Binding("DeleteFixtureCommand"));
                // TwoWay here and on the name, manufacturer, mode and id bindings, so edits made
                // in the panel are written back to the presenter.
                panel.Bind(FixturePanel.DmxAddressProperty, new Binding("DmxAddressTitle", BindingMode.TwoWay));
                // Fader height is read from the window's view model rather than the row, so every
                // row shows the same height.
                panel.Bind(FixturePanel.FaderHeightProperty, WindowBinding("DataContext.FixturesViewModel.FaderHeight", BindingMode.OneWay));
                panel.Bind(FixturePanel.FadersProperty, new Binding("DisplayFaders"));
                panel.Bind(FixturePanel.FixtureManufacturerProperty, new Binding("Manufacturer", BindingMode.TwoWay));
                panel.Bind(FixturePanel.FixtureModeProperty, new Binding("Mode", BindingMode.TwoWay));
                panel.Bind(FixturePanel.FixtureNameProperty, new Binding("FixtureName", BindingMode.TwoWay));
                panel.Bind(FixturePanel.FixtureSizeProperty, new Binding("FixtureSize"));
                panel.Bind(FixturePanel.GuidProperty, new Binding("InstanceId", BindingMode.TwoWay));
                panel.Bind(FixturePanel.IsSelectedProperty, new Binding("IsSelected", BindingMode.OneWay));
                panel.Bind(FixturePanel.IsGroupMemberProperty, new Binding("IsGroupMember", BindingMode.OneWay));
                panel.Bind(FixturePanel.IsSpotlitProperty, new Binding("IsSpotlit", BindingMode.OneWay));
                panel.Bind(FixturePanel.MapCommandProperty, new Binding("MapFixtureCommand"));
                panel.Bind(FixturePanel.RenameCommandProperty, new Binding("RenameFixtureCommand"));
                // OneTime reads the command once when the binding resolves, so a later change of
                // SelectionCommand on the presenter is not seen.
                panel.Bind(FixturePanel.SelectionCommandProperty, new Binding("SelectionCommand", BindingMode.OneTime));

                // This button is added to HeaderButtons; its Type of Menu is set below, after its
                // tooltip binding.
                HeaderButtonViewModel menuButton = new HeaderButtonViewModel();
                menuButton.AutomationId = "Fixture.Menu";
                menuButton.FontAwesomeIcon = "fa-solid fa-bars";
                // The header button is no control, so its ancestor search starts at the panel
                // (the anchor) and reaches the window from there.
#pragma warning disable CS0618 // Initiate is the binding's way to take an anchor
                BindingOperations.Apply(menuButton, HeaderButtonViewModel.ToolTipProperty, new Binding("DataContext.LocalizationStrings[MoreOptionsToolTip]") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                }.Initiate(menuButton, HeaderButtonViewModel.ToolTipProperty, panel)!);
#pragma warning restore CS0618
                menuButton.Type = HeaderButtonType.Menu;
                panel.HeaderButtons.Add(menuButton);

                // The fixture menu's command paths are properties of the FixturePanel itself, not
                // of the row's data.
                ContextMenu fixtureMenu = new ContextMenu();
                panel.ContextMenu = fixtureMenu;
                fixtureMenu.Items.Add(CreateFixtureMenuItem("Fixture.Menu.Rename", "MenuRenameCommand", "Rename", "fa-solid fa-pen-to-square"));
                fixtureMenu.Items.Add(CreateFixtureMenuItem("Fixture.Menu.MapToVst", "MenuMapCommand", "MapFixturesToVST", "fa-solid fa-plug"));
                fixtureMenu.Items.Add(CreateFixtureMenuItem("Fixture.Menu.Delete", "MenuDeleteCommand", "Delete", "fa-solid fa-trash"));

                // The fader menu's commands live on the window's view model and are shared by all
                // rows; each item passes its own data context as the parameter.
                ContextMenu faderMenu = new ContextMenu();
                panel.FaderContextMenu = faderMenu;
                faderMenu.Items.Add(CreateFaderMenuItem("Fader.Menu.SetValue", "DataContext.FixturesViewModel.SetFaderValueCommand", "SetValue2"));
                faderMenu.Items.Add(CreateFaderMenuItem("Fader.Menu.SelectTheSame", "DataContext.FixturesViewModel.SelectTheSameFadersCommand", "SelectTheSame"));
                faderMenu.Items.Add(CreateFaderMenuItem("Fader.Menu.BindToVst", "DataContext.FixturesViewModel.BindToVstFaderCommand", "BindToVst"));
                MenuItem addToOscillator = CreateFaderMenuItem("Fader.Menu.AddToOscillator", "DataContext.AddToSelectedOscillationCommand", "AddToOscillation");
                // Only this item's enabled state follows the window's CanAddOrRemoveToOscillation
                // flag.
                addToOscillator.Bind(InputElement.IsEnabledProperty, WindowBinding("DataContext.CanAddOrRemoveToOscillation", BindingMode.OneWay));
                faderMenu.Items.Add(addToOscillator);
                faderMenu.Items.Add(CreateFaderMenuItem("Fader.Menu.RemoveFromOscillator", "DataContext.RemoveFromSelectedOscillationCommand", "RemoveFromOscillation"));

                ((ISupportInitialize)panel).EndInit();
                // The panel is returned as object; the template casts it back to Control.
                return panel;
            }

            /// <summary>
            /// For example, headerKey "Rename" yields the header path
            /// DataContext.LocalizationStrings[Rename] on the window.
            /// </summary>
            private static MenuItem CreateFixtureMenuItem(string automationId, string commandPath, string headerKey, string icon) {
                MenuItem item = new MenuItem();
                AutomationProperties.SetAutomationId(item, automationId);
                // The path is resolved against the nearest FixturePanel in the logical tree, so
                // MenuRenameCommand is read from the panel's own property.
                item.Bind(MenuItem.CommandProperty, new Binding(commandPath) {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(FixturePanel), Tree = TreeType.Logical }
                });
                item.Bind(MenuItem.HeaderProperty, WindowBinding("DataContext.LocalizationStrings[" + headerKey + "]", BindingMode.OneWay));
                item.Icon = new Projektanker.Icons.Avalonia.Icon { Value = icon };
                return item;
            }

            private static MenuItem CreateFaderMenuItem(string automationId, string commandPath, string headerKey) {
                MenuItem item = new MenuItem();
                AutomationProperties.SetAutomationId(item, automationId);
                // The commandPath is resolved against the window, not the menu item.
                item.Bind(MenuItem.CommandProperty, WindowBinding(commandPath, BindingMode.OneWay));
                // A binding with no path yields the item's own data context, which the command
                // receives as its parameter.
                item.Bind(MenuItem.CommandParameterProperty, new Binding());
                item.Bind(MenuItem.HeaderProperty, WindowBinding("DataContext.LocalizationStrings[" + headerKey + "]", BindingMode.OneWay));
                return item;
            }

            /// <summary>
            /// The search follows the logical tree, so items inside a context menu can reach the
            /// window through the menu's owner.
            /// </summary>
            private static Binding WindowBinding(string path, BindingMode mode) {
                return new Binding(path, mode) {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
                };
            }
        }
    }
}
