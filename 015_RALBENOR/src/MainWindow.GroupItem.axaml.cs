/*
 * Builds the control for one entry in the groups panel by binding a RalbenorGroupItem to two
 * sources. The first is the group view model it is shown for. The second is the enclosing window's
 * view model, found by ancestor lookup, which supplies panel-wide commands and localized text.
 * Bindings are attached between BeginInit and EndInit, tooltip settings are applied, and the
 * finished item is returned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        /// <summary>The window, whose view model holds the groups panel's shared commands and the localized strings.</summary>
        private static readonly RelativeSource OwnerWindow = new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) };

        /// <summary>
        /// Builds one group entry; bindings without a source resolve against the item's
        /// DataContext, the group view model, while OwnerWindow paths reach the window's view
        /// model for shared panel commands and localized strings.
        /// </summary>
        private static Control CreateGroupItem()
        {
            var item = new RalbenorGroupItem();
            // Every binding and attached value below is set while the item is in its initializing
            // state; EndInit closes that state just before the item is returned.
            item.BeginInit();

            item.Bind(RalbenorGroupItem.CancelNamingCommandProperty, new Binding("CancelNamingCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.CommitRenameCommandProperty, new Binding("CommitRenameCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.DeleteCommandProperty, new Binding("DeleteCommand", BindingMode.OneWay));
            // Exclusive and range selection use the panel's commands on the window view model
            // rather than a command on the group itself.
            item.Bind(RalbenorGroupItem.ExclusiveSelectCommandProperty, new Binding("DataContext.GroupsPanel.SelectOnlyCommand", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.EditFixturesCommandProperty, new Binding("DataContext.GroupsPanel.EditFixturesCommand", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.EditFixturesTextProperty, new Binding("DataContext.LocalizationStrings[GroupsMenuEditFixtures]", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.RangeSelectCommandProperty, new Binding("DataContext.GroupsPanel.RangeSelectCommand", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.GroupColorProperty, new Binding("GroupColor"));
            item.Bind(RalbenorGroupItem.HasAudioProperty, new Binding("HasAudio", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasMidiProperty, new Binding("HasMidi", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasOscillationProperty, new Binding("HasOscillation", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasVstProperty, new Binding("HasVst", BindingMode.OneWay));
            // Dragging is allowed only while the panel's search text is null or empty; typing "a"
            // into the search makes IsDraggable false. If the window path cannot resolve, the
            // "True" fallback keeps the item draggable.
            item.Bind(RalbenorGroupItem.IsDraggableProperty, new Binding("DataContext.GroupsPanel.SearchText")
            {
                RelativeSource = OwnerWindow,
                Converter = StringConverters.IsNullOrEmpty,
                FallbackValue = "True"
            });
            item.Bind(RalbenorGroupItem.IsMidiLearnActiveProperty, new Binding("DataContext.AutomationLearning", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            // MIDI learn is switched on for every item; whether learn mode is currently active
            // comes from the window's AutomationLearning flag.
            item.IsMidiLearnEnabled = true;
            // This is the only TwoWay binding here, so the control can write its learn-target
            // state back to the group view model.
            item.Bind(RalbenorGroupItem.IsMidiLearnTargetProperty, new Binding("IsMidiLearnTarget", BindingMode.TwoWay));
            item.Bind(RalbenorGroupItem.IsNamingProperty, new Binding("IsNaming", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.IsSelectedProperty, new Binding("IsSelected", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.IsHighlightedProperty, new Binding("IsHighlighted", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.MidiAssignmentProperty, new Binding("MidiAssignment", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.DeleteTextProperty, new Binding("DataContext.LocalizationStrings[Delete]", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.SelectCommandProperty, new Binding("ClickCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.RenameTextProperty, new Binding("DataContext.LocalizationStrings[Rename]", BindingMode.OneWay) { RelativeSource = OwnerWindow });
            item.Bind(RalbenorGroupItem.TextProperty, new Binding("Name"));
            // The "!" negates the item's own IsEditing, bound through a Self source, so tooltips
            // are suppressed while the item is being edited.
            item.Bind(ToolTip.ServiceEnabledProperty, new Binding("!IsEditing")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            item.Bind(ToolTip.TipProperty, new Binding("TooltipText", BindingMode.OneWay));
            // The tooltip opens above the item with a -4 vertical offset, after a 700 millisecond
            // hover.
            ToolTip.SetPlacement(item, PlacementMode.Top);
            ToolTip.SetVerticalOffset(item, -4d);
            ToolTip.SetShowDelay(item, 700);

            item.EndInit();
            return item;
        }
    }
}
